/*
 * Runs "ngen.exe update", optionally with /force, for each ngen.exe found in the versioned
 * subfolders of the system's .NET Framework and Framework64 folders, and logs each run's exit code
 * and duration. FindNGenExes collects the executable paths, and Update passes each one to Run in
 * turn. Run starts the process with its output redirected, sends each line to the debug log and
 * waits for it to finish. Errors while listing a folder or running a process are logged rather
 * than thrown, so one failure does not stop the rest.
 */
using garretec.log;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace britenex
{
    internal static class NGenExe
    {
        /// <summary>
        /// Performs machine wide update of ngenexes
        /// </summary>
        public static void Update(bool force)
        {
            Log.MethodParams(force);

            var timer = Stopwatch.StartNew();
            var ngens = FindNGenExes();
            // With no executables found, only a warning is logged; the loop does nothing and the
            // total duration is still logged.
            if (ngens.Count == 0)
            {
                Log.Warn("   NGenExe.Update no ngen.exe executables found");
            }

            var strBld = new StringBuilder();
            foreach (string ngenExe in ngens)
            {
                var ngenTimer = Stopwatch.StartNew();
                // A result of -1 can also come from Run's own catch, when starting or waiting on
                // the process threw.
                int exitCode = NGenExe.Run(ngenExe, "update" + (force ? " /force" : ""));
                // Results are collected so the whole per-executable summary goes out as one debug
                // entry after every run has finished.
                strBld.AppendLine($"   {ngenExe} exitCode:'{exitCode}' duration:'{ngenTimer.Elapsed}'");
            }
            Log.Debug(strBld.ToString());
            Log.Debug($"   NGenExe.Update duration:'{timer.Elapsed}'");
        }

        /// <summary>
        /// Finds executables named ngen.exe under the Windows Framework folders
        /// </summary>
        internal static List<string> FindNGenExes()
        {
            var list = new List<string>();
            string[] folders =
                [
                    Environment.ExpandEnvironmentVariables(@"%systemroot%\Microsoft.NET\Framework"),
                    Environment.ExpandEnvironmentVariables(@"%systemroot%\Microsoft.NET\Framework64"),
                        ];
            foreach (string folder in folders)
            {
                if (Directory.Exists(folder))
                {
                    try
                    {
                        var exclusive = System.IO.Directory.GetDirectories(folder)
                            .Where(static dir =>
                                {
                                    var name = Path.GetFileName(dir);
                                    // Keeps folders whose names start with v, digits, a dot and
                                    // digits, such as "v4.0.30319", and only if ngen.exe sits
                                    // directly inside them.
                                    return name.StartsWith("v") && Regex.IsMatch(name, @"^v\d+\.\d+") && File.Exists(Path.Combine(dir, "ngen.exe"));
                                })
                            .Select((x) =>
                                {
                                    return Path.Combine(x, "ngen.exe");
                                })
                            .ToList();
                        list.AddRange(exclusive);
                    }
                    catch (Exception ex)
                    {
                        // A failure here skips only this folder; the other Framework folder is
                        // still searched.
                        Log.Error($"   NGenExe.FindNGenExes problem gathering ngens from '{folder}' '{ex.GetType().Name}' '{ex.Message}'");
                    }
                }
            }
            return list.Distinct().ToList();
        }

        /// <summary>
        /// Initializes the exe and starts it executing
        /// </summary>
        private static int Run(string file, string args)
        {
            try
            {
                Log.MethodParams(args);

                var process = new System.Diagnostics.Process()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        FileName = file
                    }
                };

                // A null argument string becomes empty, so the executable is started with no
                // arguments.
                process.StartInfo.Arguments = args ?? "";
                using (var p = process)
                {
                    p.OutputDataReceived += (sender, eventArgs) =>
                    {
                        if (!string.IsNullOrEmpty(eventArgs.Data))
                        {
                            Log.Debug(eventArgs.Data);
                        }
                    };

                    p.ErrorDataReceived += (sender, eventArgs) =>
                    {
                        if (!string.IsNullOrEmpty(eventArgs.Data))
                        {
                            Log.Debug(eventArgs.Data);
                        }
                    };

                    p.Start();
                    // Both streams are read through events, which keeps the child from blocking on
                    // a full pipe while WaitForExit waits.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // The parameterless WaitForExit also waits for the redirected streams to
                    // close, so all output is logged before ExitCode is read.
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"   NGenExe.Run failed to execute '{file}' '{ex.GetType().Name}' '{ex.Message}'");
                return -1;
            }
        }
    }
}

/*
 * Watches for new processes in this program's session and acts on those whose names appear in two
 * settings lists. Start attaches a handler to ProcessMonitorManager's ProcessChanged event, then
 * starts the manager, and stops it when this process exits. For names in HookProcess, the handler
 * launches msiexec_monitor.exe from this program's folder against the new process. For names in
 * ReTargetProcesses, it reads the process's command line, and if CapRegex finds a layer prefix it
 * kills the process and relaunches it through Retarget.
 */
using System;
using System.Text.RegularExpressions;
using ReLauncher.Properties;

namespace ReLauncher
{
    internal class Monitor
    {
        //For checking the commandline for flexapp paths
        internal static readonly Regex CapRegex = new Regex(@".*\d{4}-\d{2}-\d{2}UTC.*-\d*\\Volumes\\\w\\", RegexOptions.Compiled);

        static LogWriter LogWriter = LogWriter.Instance;
        
        public static void Start()
        {
            LogWriter.WriteToLog("Process monitoring starting.");
            System.Diagnostics.Process.GetCurrentProcess().EnableRaisingEvents = true;

            var pmm = new ProcessMonitorManager();

            // Cast to uint for comparison with each change's SessionId, so only processes in this
            // session are hooked or relaunched.
            var mySessionId = (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId;

            LogWriter.WriteDebug(string.Format("Relauncher is running in session: {0}", mySessionId));

            pmm.ProcessChanged += (sender, args) =>
            {
                // Each change is checked against both lists in turn, so a name found in both is
                // hooked first and then considered for relaunch.
                args.ProcessChanges.ForEach(change =>
                {
                    if (!change.Created) return; //Only cares about new processes

                    //Ignore all processes not in same session as ProfileUnity as installation processes will be started in the same session as ProfileUnity (Otherwise file mounts would not be available)
                    if (change.SessionId != mySessionId) return; 

                    //Deep task : hook msiexec process and other msi installer tasks which we know file redirection doesn't work for.
                    foreach (var aProcess in Properties.Settings.Default.HookProcess)
                    {
                        // The try sits inside the loop, so a failure for one listed name is logged
                        // and the remaining names are still checked. Name matching ignores case.
                        try
                        {
                            if (!aProcess.Equals(change.Name, StringComparison.OrdinalIgnoreCase)) continue;

                            LogWriter.WriteToLog($"Got a very interesting process for hook: {change.Name} - {change.FullPath}");
                            // The arguments are, in order: the new process id, the same temp
                            // folder the log uses, this program's own id, a literal 0 and the word
                            // redirect.
                            var cmdArgs = $@"{change.Id} {System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ProfileUnity")} {System.Diagnostics.Process.GetCurrentProcess().Id} 0 redirect";
                            LogWriter.WriteToLog($"Running command line: {cmdArgs}");
                            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                            {
                                CreateNoWindow = true,
                                FileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "msiexec_monitor.exe"),
                                Arguments = cmdArgs,
                                UseShellExecute = false
                            });

                            LogWriter.WriteToLog($"Monitor line executed succesfully. PID: {process?.Id}");
                            
                        }
                        catch (Exception exc)
                        {
                            LogWriter.WriteToLog($"Unfortunately couldn't handle hooking for process: {change.FullPath}. Error: {exc}");
                        }
                    }

                    //Standard Relauncher task.
                    foreach (var aProcess in Properties.Settings.Default.ReTargetProcesses)
                    {
                        try
                        {
                            if (!aProcess.Equals(change.Name, StringComparison.OrdinalIgnoreCase)) continue;

                            LogWriter.WriteToLog($"Got a very interesting process for relaunch: {change.Name} - {change.FullPath}");
                            // Throws if the process has already exited; the catch below logs this
                            // and moves on to the next name.
                            var myProcess = System.Diagnostics.Process.GetProcessById(change.Id);

                            // The command line read through WMI ends in a space, which Retarget
                            // later trims away.
                            var myProcCmdLine = myProcess.GetCommandLine();

                            // CapRegex's leading .* makes the match begin at the command line's
                            // first character. Being greedy, it runs to the last \Volumes\ segment
                            // with a one-character folder that follows a UTC-stamped folder, so
                            // m.Value is the whole prefix, including any opening quote.
                            var m = CapRegex.Match(myProcCmdLine);

                            if (!m.Success)
                            {
                                LogWriter.WriteToLog($"Path: {myProcCmdLine} didn't match Cap regex pattern.");
                                continue;
                            }

                            LogWriter.WriteToLog($"Process: {change.Name} has been run with a path matching a Flexapp redirect. Command Line: {myProcCmdLine}. Match: {m.Value} => Relaunching.");

                            // The original process is killed before the new one starts, so if
                            // Retarget or Start then fails, the catch only logs and nothing is
                            // relaunched.
                            myProcess.Kill();

                            var startInfo = Retarget(myProcCmdLine, m);

                            LogWriter.WriteToLog($"Launching updated process.");
                            System.Diagnostics.Process.Start(startInfo);
                            LogWriter.WriteToLog($"Process started successfully");
                        }
                        catch (Exception exc)
                        {
                            LogWriter.WriteToLog($"Unfortunately couldn't handle process: {change.FullPath}. Error: {exc}");
                        }
                    }
                });
            };

            pmm.Start();

            // Stop runs only from ProcessExit, so monitoring lasts until this process ends.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => { LogWriter.WriteToLog("Got process exit event. Shutting down."); pmm.Stop(); };
        }

        // The system drive's root, which a layer path is retargeted to ("/" where there are no drives).
        static string SystemRoot => Environment.OSVersion.Platform == PlatformID.Win32NT ? System.IO.Path.GetPathRoot(Environment.SystemDirectory) : "/";

        /// <summary>
        /// Splits a command line that CapRegex matched into the exe, retargeted from the layer path
        /// to the real one, and its arguments.
        /// </summary>
        internal static System.Diagnostics.ProcessStartInfo Retarget(string myProcCmdLine, Match m)
        {
            // Splits at runs of spaces that have an even number of quotes after them, meaning
            // spaces outside quoted text. For example, "C:\a b\x.exe" /v "c d" gives three pieces:
            // "C:\a b\x.exe", /v and "c d".
            var exeWithArgs = Regex.Split(myProcCmdLine, " +(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

            // Because m.Value starts at the first character, a quoted exe loses its opening quote
            // when the prefix is replaced with SystemRoot, and TrimEnd then drops the closing
            // quote, leaving something like C:\Program Files\x.exe.
            LogWriter.WriteToLog("First part: " + exeWithArgs[0]);

            //Pull the param and exe path apart
            var retargetedExe = exeWithArgs[0].Replace(m.Value, SystemRoot).TrimEnd('"');

            LogWriter.WriteToLog("Retargeted path: " + retargetedExe);

            //concatenate the rest of the args
            var parameters = string.Empty;

            for (int i = 1; i < exeWithArgs.Length; i++)
            {
                // The pieces are joined back with single spaces, so runs of spaces between
                // arguments shrink to one. The empty last piece left by the trailing space adds
                // only a space.
                parameters += exeWithArgs[i] + " ";
            }

            // Removes that trailing space; when there are no arguments, parameters ends up empty.
            parameters = parameters.TrimEnd(' ');

            LogWriter.WriteToLog("Command Line Arguments: " + parameters);

            var startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.FileName = retargetedExe;
            startInfo.Arguments = parameters;

            return startInfo;
        }
    }
}

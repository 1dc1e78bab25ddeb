/*
 * Runs an external player tool against a mounted capture directory, either to apply its contents
 * (Replay) or to undo them (Reverse). Both public methods locate the executable through GetExe,
 * build a command line whose /capdir value is the quoted mount path, and pass it to ProcessRun.
 * ProcessRun blocks until the tool exits. The exit code is only written to the debug log and never
 * returned or thrown.
 */
using System;
using System.Diagnostics;
using garretec.log;
using System.IO;

namespace cs_client.Internal
{
    internal static class BrisaTecUserAppPlayerExe
    {
        public static void Replay(string mountPath, bool copyMode)
        {
            Log.MethodParams(mountPath, copyMode);
            var exe= GetExe();
            // The mount path is wrapped in quotes so a path with spaces stays one argument.
            // Example: mountPath C:\m with copyMode true gives /ignoredependencies /driver /force
            // /capdir "C:\m" /copymode.
            var args = "/ignoredependencies /driver /force /capdir \"" + mountPath + "\"";
            if (copyMode)
            {
                args += " /copymode";
            }
            // A nonzero exit code does not raise an exception here, so the caller gets no
            // indication of how the tool ended.
            var exitCode = ProcessRun(exe, args);
            Log.Debug($"   {nameof(exitCode)} : {exitCode}");
        }

        public static void Reverse(string mountPath, bool driver, bool removeSxs)
        {
            Log.MethodParams(mountPath,driver,removeSxs);
            var exe = GetExe();
            // Flags are only ever appended, so /driver and /removesxs follow the quoted capture
            // directory in that order.
            var args = "/reverse /cleanprofiledata /force /capdir \"" + mountPath + "\"";
            if (driver)
            {
                args += " /driver";
            }
            if (removeSxs)
            {
                args += " /removesxs";
            }
            var exitCode = ProcessRun(exe, args);
            Log.Debug($"   {nameof(exitCode)} : {exitCode}");
        }

        /// <summary>
        /// Looks in a folder relative to the current working directory first, then under the
        /// Program Files install folder. Throws when neither holds the file.
        /// </summary>
        private static string GetExe()
        {
            // The 64-bit file name is chosen by the bitness of the operating system, not that of
            // the running process.
            var exeNameWithExt = (Environment.Is64BitOperatingSystem ? "brisatec_userapp_player64.exe" : "brisatec_userapp_player.exe");
            var exeFile = Path.Combine(ServiceRelativePath(), exeNameWithExt);
            if (File.Exists(exeFile))
            {
                return exeFile;
            }
            exeFile = Path.Combine(ServiceAbsolutePath(), exeNameWithExt);
            if (File.Exists(exeFile))
            {
                return exeFile;
            }
            throw new Exception("could not find file '" + exeNameWithExt + "'");
        }

        private static string ServiceRelativePath()
        {
            return @"FlexApp";
        }

        private static string ServiceAbsolutePath()
        {
            return Path.Combine(Environment.ExpandEnvironmentVariables("%programfiles%"), "Renvetor Labs", "FlexApp Packaging Automation", ServiceRelativePath());
        }
        
        /// <summary>
        /// Output and error are read asynchronously into the debug log, and reading starts right
        /// after Start. Without it, a child that fills a redirected pipe could block before
        /// exiting. WaitForExit without a timeout also waits for both readers to finish.
        /// </summary>
        private static int ProcessRun(string file, string args)
        {
            Log.MethodParams(file, args);
            var process = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    FileName = file,
                    Arguments = args
                }
            };
            process.OutputDataReceived += (_, eventArgs) => Log.Debug(eventArgs.Data);
            process.ErrorDataReceived += (_, eventArgs) => Log.Debug(eventArgs.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}

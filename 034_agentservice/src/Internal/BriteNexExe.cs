/*
 * Runs the packager executable that sits next to the service binary, with a "package" verb
 * followed by the command-line form of a PackageCreateArgs object, and returns its exit code and
 * captured output to the caller. In mock mode Run sleeps one second and reports success without
 * starting anything. Otherwise it fills the log level and log path from the current logger, turns
 * the arguments into a list, checks that the file exists and hands the list to ProcessRun. Each
 * ProcessRun overload starts the process without a shell or window, collects every redirected
 * stdout and stderr line into its own StringBuilder, and blocks until the process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using garretec.arg_parser;
using garretec.log;

namespace agent_service.Internal
{
    internal class BriteNexExe
    {
        /// <summary>
        /// File name only: Run resolves it against the application base directory, so the
        /// executable must be deployed beside the service.
        /// </summary>
        private const string Exe = "obdetia-packager.exe";

        /// <summary>
        /// Returns the child's exit code, and both out builders are assigned on every path that
        /// returns, empty in mock mode. Throws ArgumentException when the executable is missing,
        /// before any process starts.
        /// </summary>
        public static int Run(obdetia_model.PackageCreateArgs packageCreateArgs, bool mock, out StringBuilder stdOut, out StringBuilder stdErr)
        {
            // Mock mode skips the packaging run but still blocks the caller for one second, then
            // reports exit code 0.
            if (mock)
            {
                Log.Info("program is in mock mode, sleeping...");
                System.Threading.Thread.Sleep(millisecondsTimeout: 1000);
                Log.Info("program is in mock mode, done.");

                stdOut = new StringBuilder();
                stdErr = new StringBuilder();
                return 0;
            }

            var file = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory ?? "", Exe);
            // Null log settings take the current logger's values so the child logs at the same
            // level to the same place; the caller's object is changed in place and keeps these
            // values after the call.
            packageCreateArgs.LogLevel ??= Log.LogLevel;
            packageCreateArgs.LogPath ??= Log.LogPath;
            // The unmasked list is the one the child receives. The verb has to come first, hence
            // the insert at index 0 on both lists.
            var args = Args.UnparseToStringList(packageCreateArgs, mask: false);
            args.Insert(0, "package");
            // The masked list exists only for the debug log line below. The unmasked list is the
            // one actually passed to the process.
            var argsShort = Args.UnparseToStringList(packageCreateArgs, mask: true);
            argsShort.Insert(0, "package");

            Log.Info("agent_service.Internal.PackageCreateExe.Run");
            Log.Debug($"   file : {file}");
            Log.Debug($"   args : {string.Join(' ', argsShort)}");
            if (!System.IO.File.Exists(file))
            {
                throw new ArgumentException($"file: '{file}' does not exist");
            }

            // The list overload is the one chosen here, so each argument is added to ArgumentList
            // and the runtime quotes values that contain spaces.
            var exitCode = BriteNexExe.ProcessRun(file: file, args: args, out stdOut, out stdErr);
            Log.Debug($"   installerExitCode : {exitCode}");
            return exitCode;
        }

        /// <summary>
        /// Takes one preformatted argument string and passes it to the process as is; null becomes
        /// an empty command line.
        /// </summary>
        private static int ProcessRun(string file, string args, out StringBuilder stdOut, out StringBuilder stdErr)
        {
            StringBuilder sbOut = new StringBuilder();
            StringBuilder sbErr = new StringBuilder();

            using (Process process = new Process{StartInfo = {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, FileName = file } })
            {
                process.StartInfo.Arguments = args ?? "";
                process.OutputDataReceived += (sender, eventArgs) =>
                {
                    // Data is null on the last callback, when the stream closes, so AppendLine
                    // then adds a final empty line.
                    sbOut.AppendLine(eventArgs.Data);
                };
                process.ErrorDataReceived += (sender, eventArgs) =>
                {
                    sbErr.AppendLine(eventArgs.Data);
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // WaitForExit without a timeout blocks for as long as the child runs, and also
                // waits for the asynchronous output events to finish, so the builders are complete
                // when they are handed out.
                process.WaitForExit();

                var exitCode = process.ExitCode;
                stdOut = sbOut;
                stdErr = sbErr;
                return exitCode;
            }
        }

        /// <summary>
        /// Takes the arguments as separate items and adds each one to ArgumentList, which takes
        /// care of quoting.
        /// </summary>
        private static int ProcessRun(string file, IEnumerable<string> args, out StringBuilder stdOut, out StringBuilder stdErr)
        {
            StringBuilder sbOut = new StringBuilder();
            StringBuilder sbErr = new StringBuilder();

            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.FileName = file;
                foreach (var arg in args)
                {
                    process.StartInfo.ArgumentList.Add(arg);
                }
                process.OutputDataReceived += (sender, eventArgs) =>
                {
                    sbOut.AppendLine(eventArgs.Data);
                };
                process.ErrorDataReceived += (sender, eventArgs) =>
                {
                    sbErr.AppendLine(eventArgs.Data);
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                var exitCode = process.ExitCode;
                stdOut = sbOut;
                stdErr = sbErr;
                return exitCode;
            }
        }
    }
}

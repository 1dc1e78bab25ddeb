/*
 * Runs a bundled runtime installer from a pct subfolder of the application base directory with no
 * arguments, sends its output to the debug log and turns a nonzero exit code into a warning
 * instead of an error. Run passes an empty argument string to RunInternal, which returns 0 without
 * starting anything when the executable is absent.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using garretec.log;

namespace agent_service.Internal
{
    internal class RuntimeInstallerExe
    {
        private const string Exe = @"pct\PackageRuntimeTool\RuntimeInstaller.exe";

        public static void Run()
        {
            Log.MethodParams();
            // PackageRuntimeTool.exe RuntimeInstaller.exe
            string? args = "";
            var exitCode = RuntimeInstallerExe.RunInternal(args);
            RuntimeInstallerExe.WarnIfError(exitCode, "error running runtime installer tool");
        }

        private static int RunInternal(string? args)
        {
            Log.MethodParams(args);
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Exe);
            var exists = File.Exists(file);
            if (!exists)
            {
                Log.Warn($"file '{file}' does not exist, will not run");
                // To Run, a missing installer looks the same as a successful one, and this warning
                // is the only trace of it.
                return 0;
            }

            using var process = new Process { StartInfo = { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, FileName = file } };
            process.StartInfo.Arguments = args ?? "";
            process.OutputDataReceived += (sender, eventArgs) =>
                {
                    // ReSharper disable once AccessToDisposedClosure
                    Log.Debug(eventArgs.Data!);
                };
            process.ErrorDataReceived += (sender, eventArgs) =>
                {
                    Log.Debug(eventArgs.Data!);
                };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Waits without a timeout, so Run blocks until the installer ends.
            process.WaitForExit();
            var exitCode = process.ExitCode;
            return exitCode;
        }

        private static void ThrowIfError(int exitCode, string message)
        {
            if (exitCode == 0) return;
            // Win32Exception turns the exit code into system error text, so the message reads the
            // code as a Windows error number.
            throw new Exception($"{message}.  Exit code was: {exitCode}.  Message was: {new Win32Exception(exitCode).Message}.");
        }

        private static void WarnIfError(int exitCode, string message)
        {
            if (exitCode == 0) return;
            // Only logs, so the caller carries on whatever the installer returned.
            Log.Warn($"{message}.  Exit code was: {exitCode}.  Message was: {new Win32Exception(exitCode).Message}.");
        }
    }
}

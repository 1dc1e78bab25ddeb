/*
 * Runs a bundled optimization tool from a pct subfolder of the application base directory against
 * a template XML file, logs everything it prints and only warns on a nonzero exit. Run fills in
 * the defaults (the bundled template, no restart, a -t value of 120), builds the command line and
 * hands it to RunInternal. RunInternal starts the tool hidden, forwards each stdout and stderr
 * line to the debug log and waits for the tool to finish. If the executable is missing,
 * RunInternal logs a warning and returns 0, which Run treats as success.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using garretec.log;

namespace agent_service.Internal
{
    internal class MachineOptimizationToolExe
    {
        private const string Exe = @"pct\MachineOptimizationTool\MachineOptimizationTool.exe";
        private const string TemplateXml = @"pct\MachineOptimizationTool\Templates\WinDefault.xml";

        public static void Run(string? templateXmlFile = null, bool? norestart = null, int? timeOut = null)
        {
            Log.MethodParams(templateXmlFile, norestart, timeOut);
            // MachineOptimizationTool.exe "%~dp0..\Templates\WinDefault.xml" -norestart -t 120
            if (templateXmlFile == null) templateXmlFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TemplateXml);
            // Quotes are removed because the path is wrapped in quotes below, and a path the
            // caller had already quoted would otherwise end up quoted twice.
            templateXmlFile = templateXmlFile.Replace("\"", "");
            norestart ??= true;
            timeOut ??= 120;
            Log.MethodParams(templateXmlFile, norestart, timeOut);

            // With the defaults this gives
            // "<base>\pct\MachineOptimizationTool\Templates\WinDefault.xml" -norestart -t 120 with
            // a trailing space. A false norestart drops that switch, and a timeOut of 0 or less
            // drops -t entirely.
            var args = $"\"{templateXmlFile}\" {(norestart.Value ? "-norestart " : "")}{(timeOut > 0 ? $"-t {timeOut} " : "")}";
            var exitCode = MachineOptimizationToolExe.RunInternal(args);
            // A failing tool does not stop the caller. The exit code is only logged, together with
            // the Windows message for that number.
            MachineOptimizationToolExe.WarnIfError(exitCode, "error running machine optimization tool");
        }

        private static int RunInternal(string? args)
        {
            Log.MethodParams(args);
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Exe);
            var exists = File.Exists(file);
            if (!exists)
            {
                Log.Warn($"file '{file}' does not exist, will not run");
                // Returning 0 keeps WarnIfError silent, so the warning above is the only sign that
                // the tool did not run.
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
            // No timeout here: the -t value is the only limit, and it is passed to the tool
            // itself.
            process.WaitForExit();
            var exitCode = process.ExitCode;
            return exitCode;
        }

        private static void ThrowIfError(int exitCode, string message)
        {
            if (exitCode == 0) return;
            // Same message format as WarnIfError, but it raises an exception instead of logging.
            throw new Exception($"{message}.  Exit code was: {exitCode}.  Message was: {new Win32Exception(exitCode).Message}.");
        }

        private static void WarnIfError(int exitCode, string message)
        {
            if (exitCode == 0) return;
            Log.Warn($"{message}.  Exit code was: {exitCode}.  Message was: {new Win32Exception(exitCode).Message}.");
        }
    }
}

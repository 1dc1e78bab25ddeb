using System;
using System.Diagnostics;
using Utilities.Interfaces;

namespace Utilities
{
    /// <summary>
    /// Runs a program with its command line and logs what it printed and its exit code.
    /// </summary>
    public class CommandLineRunner
    {
        private readonly ILogManager _logger;

        public CommandLineRunner(ILogManager logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// With wait set, blocks until the program ends (timeout in milliseconds, -1 for none) and
        /// returns its exit code; a program still running at the timeout is killed and a
        /// TimeoutException thrown. Without wait, returns 0 once it has started.
        /// </summary>
        public int Run(string program, string arguments, int timeout, bool wait)
        {
            _logger.WriteDebug($"Run: {program} {arguments}");
            var psi = new ProcessStartInfo(program, arguments ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = wait,
                RedirectStandardError = wait,
            };
            using (var process = Process.Start(psi))
            {
                if (!wait) return 0;
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeout))
                {
                    process.Kill(true);
                    throw new TimeoutException($"{program} did not finish within {timeout} ms.");
                }
                process.WaitForExit();
                _logger.WriteDebug($"Output: {output.Result.Trim()}");
                if (error.Result.Trim().Length > 0) _logger.WriteDebug($"Errors: {error.Result.Trim()}");
                _logger.WriteDebug($"Exit code: {process.ExitCode}");
                return process.ExitCode;
            }
        }
    }
}

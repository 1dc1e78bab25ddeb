using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ReLauncher.Tests
{
    public class ProgramTests
    {
        static string Root()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SystemsAndNetworking.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        [Fact]
        public void Starts_hidden_and_logs_its_start_and_the_monitor_start()
        {
            var temp = Path.Combine(Path.GetTempPath(), "relauncher-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            var start = new ProcessStartInfo("xvfb-run", $"-a timeout 8 mono \"{Path.Combine(Root(), "bin", "ReLauncher.exe")}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["TMPDIR"] = temp;
            using (var process = Process.Start(start))
            {
                var stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // timeout ends the still running program with 124; a crash gives another code.
                Assert.True(process.ExitCode == 124, $"exit {process.ExitCode}: {stderr}");
            }

            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(temp, "ProfileUnity"), "*_Relauncher.txt").Single());
            Assert.Contains("Relauncher starting", log);
            Assert.Contains("Relauncher is running in session:", log);
            Assert.Contains("ProcessMonitorManager.Start", log);
            Directory.Delete(temp, true);
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
        public void Starts_hidden_logs_its_start_and_the_monitor_start_and_ends_when_killed()
        {
            var temp = Path.Combine(Path.GetTempPath(), "relauncher-test-" + Guid.NewGuid().ToString("N"));
            var logDir = Path.Combine(temp, "ProfileUnity");
            var pidFile = Path.Combine(temp, "pid");
            Directory.CreateDirectory(temp);
            var exe = Path.Combine(Root(), "bin", "ReLauncher.exe");
            var start = new ProcessStartInfo("xvfb-run", $"-a sh -c 'mono \"$0\" & echo $! > \"$1\"; wait $!' \"{exe}\" \"{pidFile}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["TMPDIR"] = temp;
            using (var xvfb = Process.Start(start))
            {
                string log = "";
                for (var i = 0; i < 600 && !log.Contains("ProcessMonitorManager.Start") && !xvfb.HasExited; i++)
                {
                    Thread.Sleep(100);
                    var file = Directory.Exists(logDir) ? Directory.GetFiles(logDir, "*_Relauncher.txt").FirstOrDefault() : null;
                    if (file != null) log = File.ReadAllText(file);
                }
                Assert.False(xvfb.HasExited, xvfb.HasExited ? xvfb.StandardError.ReadToEnd() : "");

                Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).Kill();
                Assert.True(xvfb.WaitForExit(30000));

                Assert.Contains("Relauncher starting", log);
                Assert.Contains("Relauncher is running in session:", log);
                Assert.Contains("ProcessMonitorManager.Start", log);
            }
            Directory.Delete(temp, true);
        }
    }
}

using System.Diagnostics;
using System.Net.Http;
using System.Xml.Linq;
using suite.tests;

namespace VirtFsService.Tests;

/// <summary>
/// The built service (bin/VirtFsService.exe) run as a user starts it, from a private hard-linked
/// copy of bin/ whose settings file has SiteUrl on a free loopback port (and the given mapped
/// directories), with its own temp folder, so its log and Licenses folder are the test's own.
/// Disposing stops it with SIGTERM, as Ctrl+C or the service manager would.
/// </summary>
public sealed class RunningService : IDisposable
{
    public RunningService(params string[] mappedDirectories)
    {
        Folder = Path.Combine(AppContext.BaseDirectory, "services", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(Folder)!);
        Process.Start("cp", new[] { "-al", SuiteProgram.Bin, Folder })!.WaitForExit();
        Temp = Directory.CreateDirectory(Path.Combine(Folder, "tmp")).FullName + "/";
        Url = $"http://localhost:{SuiteProgram.FreePort()}";

        var configFile = Path.Combine(Folder, "VirtFsService.dll.config");
        var config = XDocument.Load(configFile);
        File.Delete(configFile);
        XElement Value(string name) => config.Descendants("setting").First(s => (string)s.Attribute("name") == name).Element("value")!;
        Value("SiteUrl").Value = Url;
        Value("MappedDirectories").Elements().First().Add(mappedDirectories.Select(m => new XElement("string", m)));
        config.Save(configFile);

        var psi = new ProcessStartInfo(Path.Combine(Folder, "VirtFsService.exe"))
        {
            WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["TMPDIR"] = Temp;
        Program = new RunningProgram(Process.Start(psi)!);
        for (var i = 0; !Program.Output.Contains("Now listening on"); i++)
        {
            if (Program.Process.HasExited || i > 300) throw new Exception("VirtFsService did not start:\n" + Program.Output);
            Thread.Sleep(100);
        }
    }

    public string Folder { get; }
    public string Temp { get; }
    public string Url { get; }
    public RunningProgram Program { get; }
    public HttpClient Http => new() { BaseAddress = new Uri(Url) };

    /// <summary>Asks the service to stop (SIGTERM) and waits for it; its exit code.</summary>
    public int Stop()
    {
        if (!Program.Process.HasExited)
        {
            Process.Start("kill", new[] { "-TERM", Program.Process.Id.ToString() })!.WaitForExit();
            Program.Process.WaitForExit(30_000);
        }
        return Program.Process.HasExited ? Program.Process.ExitCode : -1;
    }

    public void Dispose()
    {
        Stop();
        Program.Dispose();
        Directory.Delete(Folder, true);
    }
}

using System.Diagnostics;
using System.Net.Sockets;
using suite.tests;

namespace obdetia_packager.Tests;

/// <summary>
/// Runs bin/obdetia-packager.exe in its own folder, with TMPDIR there too, so that its staging,
/// installer, mount and log folders (all under the temp folder) are its own.
/// </summary>
public static class Packager
{
    public static (int ExitCode, string Output) Run(string folder, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(SuiteProgram.Bin, "obdetia-packager.exe"))
        {
            WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(folder, "tmp")).FullName;
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120_000)) process.Kill(true);
        process.WaitForExit();
        return (process.ExitCode, stdout + stderr.Result);
    }

    /// <summary>
    /// The container service's settings, found in the current folder; nothing listens at its address.
    /// </summary>
    public static void WriteUnreachableServiceSettings(string folder) =>
        File.WriteAllText(Path.Combine(folder, "VirtFsService.dll.config"), $"""
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <userSettings><VirtFsService.Properties.Settings>
                <setting name="SiteUrl" serializeAs="String"><value>http://127.0.0.1:{SuiteProgram.FreePort()}</value></setting>
              </VirtFsService.Properties.Settings></userSettings>
            </configuration>
            """);

    public static string SampleInstaller => Path.Combine(SuiteProgram.Bin, "sample-installer.exe");
}

/// <summary>pu-mock on a free loopback port, moved there through Kestrel's endpoint setting.</summary>
public sealed class PuMock : IDisposable
{
    public readonly string Address;
    private readonly Process process;

    public PuMock()
    {
        var port = SuiteProgram.FreePort();
        Address = $"http://127.0.0.1:{port}";
        var psi = new ProcessStartInfo(Path.Combine(SuiteProgram.Bin, "pu-mock"), ["/LogPath", SuiteProgram.NewTempFolder()])
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["Kestrel__Endpoints__Http__Url"] = Address;
        process = Process.Start(psi)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (var i = 0; i < 300; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("pu-mock did not start");
    }

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
    }
}

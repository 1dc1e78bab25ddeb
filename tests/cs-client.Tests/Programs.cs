using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace cs_client.Tests;

/// <summary>Runs the built programs from bin/ as a user would.</summary>
public static class Programs
{
    public static readonly string Bin = FindBin();

    private static string FindBin()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SystemsAndNetworking.slnx")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        return Path.Combine(root, "bin");
    }

    public static Process Start(string program, string workingDirectory, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Bin, program)) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        args.ToList().ForEach(info.ArgumentList.Add);
        return Process.Start(info)!;
    }

    /// <summary>Returns the exit code and standard output (logs go to standard error).</summary>
    public static (int ExitCode, string Output) Run(string program, string workingDirectory, params string[] args)
    {
        using var process = Start(program, workingDirectory, args);
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        _ = stderr.Result;
        return (process.ExitCode, output);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// cs-mock on a free loopback port (its --urls host setting), and a folder holding a VirtFsService
/// settings file whose SiteUrl points cs-client at it.
/// </summary>
public sealed class MockFixture : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("cs-client-tests-").FullName;
    public string Url { get; } = $"http://127.0.0.1:{Programs.FreePort()}";
    private readonly Process mock;

    public MockFixture()
    {
        File.WriteAllText(Path.Combine(Folder, "VirtFsService.dll.config"), Settings.VirtFsService(Url));
        mock = Programs.Start("cs-mock", Folder, "--urls", Url);
        mock.OutputDataReceived += (_, _) => { };
        mock.ErrorDataReceived += (_, _) => { };
        mock.BeginOutputReadLine();
        mock.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var i = 0; i < 150; i++)
        {
            try
            {
                http.GetStringAsync($"{Url}/api/ping").Wait();
                return;
            }
            catch (AggregateException)
            {
                Thread.Sleep(200);
            }
        }
        throw new Exception("cs-mock did not answer");
    }

    public (int ExitCode, string Output) Client(params string[] args) => Programs.Run("cs-client", Folder, args);

    public void Dispose()
    {
        mock.Kill(true);
        mock.WaitForExit();
        mock.Dispose();
    }
}

public static class Settings
{
    private const string Strings = "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";

    /// <summary>The settings file VirtFsService reads (.NET settings: user and application scope).</summary>
    public static string VirtFsService(string siteUrl) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <configuration>
          <userSettings>
            <VirtFsService.Properties.Settings>
              <setting name="SiteUrl" serializeAs="String"><value>{siteUrl}</value></setting>
              <setting name="IgnoredFsPaths" serializeAs="Xml"><value><ArrayOfString {Strings}><string>C:\Windows\Temp\*.*</string></ArrayOfString></value></setting>
              <setting name="IgnoredRegPaths" serializeAs="Xml"><value><ArrayOfString {Strings}><string>Winlogon</string></ArrayOfString></value></setting>
            </VirtFsService.Properties.Settings>
          </userSettings>
          <applicationSettings>
            <VirtFsService.Properties.Settings>
              <setting name="DifferentialPaths" serializeAs="Xml"><value><ArrayOfString {Strings} /></value></setting>
              <setting name="RecordFlexappData" serializeAs="String"><value>True</value></setting>
              <setting name="EnableDynamicPriorityManagement" serializeAs="String"><value>False</value></setting>
            </VirtFsService.Properties.Settings>
          </applicationSettings>
        </configuration>
        """;
}

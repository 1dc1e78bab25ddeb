using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

/// <summary>Runs the suite's built programs from bin/, and pu-mock on a free loopback port.</summary>
public static class Programs
{
    public static readonly string Bin = FindBin();

    static string FindBin()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "SystemsAndNetworking.slnx"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "bin");
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("pu-client-tests").FullName;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static ProcessStartInfo Start(string program, IDictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Bin, program)) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var e in env ?? new Dictionary<string, string>()) psi.Environment[e.Key] = e.Value;
        return psi;
    }

    public static (int Code, string Out, string Err) Run(string program, params string[] args)
    {
        using var p = Process.Start(Start(program, null, args))!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }
}

/// <summary>pu-mock started as a user would, its port moved through Kestrel's own endpoint setting.</summary>
public sealed class PuMock : IDisposable
{
    public readonly string Address;
    readonly Process _process;

    public PuMock()
    {
        var port = Programs.FreePort();
        Address = $"http://127.0.0.1:{port}";
        _process = Process.Start(Programs.Start("pu-mock", new Dictionary<string, string> { ["Kestrel__Endpoints__Http__Url"] = Address },
            "/LogPath", Programs.TempDir()))!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var i = 0; i < 300; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception("pu-mock did not start");
    }

    public void Dispose() { _process.Kill(true); _process.WaitForExit(); }
}

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>Runs the suite's built programs from bin/; services on a free loopback port.</summary>
public static class Programs
{
    public static readonly string Bin = FindBin();

    static string FindBin()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "SystemsAndNetworking.slnx"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "bin");
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("receiver-client-tests").FullName;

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

    public static (int Code, string Out, string Err) Run(string program, IDictionary<string, string>? env, params string[] args)
    {
        using var p = Process.Start(Start(program, env, args))!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    /// <summary>A self-signed certificate for localhost, as PEM files, like the README's openssl step.</summary>
    public static (string Cert, string Key) LocalhostCertificate(string dir)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        var paths = (Path.Combine(dir, "localhost.crt"), Path.Combine(dir, "localhost.key"));
        File.WriteAllText(paths.Item1, cert.ExportCertificatePem());
        File.WriteAllText(paths.Item2, key.ExportPkcs8PrivateKeyPem());
        return paths;
    }
}

/// <summary>A service program started as a user would; output collected, ended on Dispose.</summary>
public sealed class Service : IDisposable
{
    readonly Process _process;
    readonly System.Text.StringBuilder _out = new();
    public string Output { get { lock (_out) return _out.ToString(); } }

    public Service(string program, int port, IDictionary<string, string> env, params string[] args)
    {
        _process = Process.Start(Programs.Start(program, env, args))!;
        _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var i = 0; i < 300; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new Exception($"{program} did not start");
    }

    public void Dispose() { _process.Kill(true); _process.WaitForExit(); }
}

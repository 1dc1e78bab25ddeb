using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace garretec_cloud_io.Tests;

/// <summary>
/// Runs the built program the way a user does and starts the three stores on free loopback
/// ports: S3 (s3rver through stubs/s3rver), Azure (azurite) and Google (stubs/GoogleStorageServer).
/// </summary>
public sealed class Stores : IDisposable
{
    public static readonly string Root = FindRoot();

    // An account SAS of the storage emulators' well-known account (devstoreaccount1), valid until 2099.
    public const string AzureSas = "sv=2021-08-06&ss=b&srt=sco&sp=racwdl&se=2099-12-31T00%3A00%3A00Z&sig=x22t3AUCcoq2mnL58bMtSTHdcTEZ3jFveSUOOIDd0JI%3D";

    public readonly string Temp = Directory.CreateTempSubdirectory("cloud-io-tests-").FullName;
    public readonly string[] S3Args, AzureArgs, GoogleArgs;
    public readonly string GoogleHost;
    private readonly List<Process> _servers = new();

    public Stores()
    {
        int s3 = FreePort(), az = FreePort(), gs = FreePort();
        Start("node", $"\"{Root}/stubs/s3rver/s3rver-aws-sdk.js\" --port {s3} --directory \"{Dir("s3")}\" --bucket bkt --bucket bkt2", s3);
        Start("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {az} --location \"{Dir("azurite")}\" --silent --skipApiVersionCheck", az);
        Start(Path.Combine(Root, "bin", "google-storage-stand-in"), $"--urls http://127.0.0.1:{gs} --bucket gb --bucket gb2 --project demo", gs);

        string azureAccount = $"http://127.0.0.1:{az}/devstoreaccount1";
        using (var http = new HttpClient())
            foreach (var container in new[] { "ctr", "ctr2" })
                http.PutAsync($"{azureAccount}/{container}?restype=container&{AzureSas}", null).Result.EnsureSuccessStatusCode();

        string googleCredential = Path.Combine(Temp, "google.json");
        File.WriteAllText(googleCredential, "{\"type\":\"service_account\",\"project_id\":\"demo\"}");

        S3Args = new[] { "/S3AccessKey", "S3RVER", "/S3SecretKey", "S3RVER", "/S3ServiceUrl", $"http://127.0.0.1:{s3}" };
        AzureArgs = new[] { "/AzSasUri", $"{azureAccount}?{AzureSas}" };
        GoogleArgs = new[] { "/GoCredFile", googleCredential };
        GoogleHost = $"http://127.0.0.1:{gs}";
    }

    /// <summary>
    /// Runs garretec-cloud-io with the arguments; returns its exit code and what it wrote to stdout.
    /// </summary>
    public (int Code, string Output) Run(params string[] args)
    {
        var (code, output, _) = Run(new Dictionary<string, string>(), args);
        return (code, output);
    }

    /// <summary>
    /// Runs garretec-cloud-io with the arguments and these environment variables added; returns its
    /// exit code, what it wrote to stdout and its log (stderr).
    /// </summary>
    public (int Code, string Output, string Log) Run(Dictionary<string, string> environment, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Root, "bin", "garretec-cloud-io.exe"))
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = Temp
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["STORAGE_EMULATOR_HOST"] = GoogleHost;
        foreach (var (name, value) in environment) psi.Environment[name] = value;

        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        var stderr = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(string.Join(" ", args)); }
        return (p.ExitCode, output, stderr.Result);
    }

    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Temp, name)).FullName;

    private void Start(string program, string arguments, int port)
    {
        var p = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _servers.Add(p);

        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < until && !p.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "SystemsAndNetworking.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public void Dispose()
    {
        foreach (var p in _servers)
        {
            try { p.Kill(true); p.WaitForExit(10_000); } catch (InvalidOperationException) { }
        }

        try { Directory.Delete(Temp, true); } catch (IOException) { }
    }
}

[CollectionDefinition("stores")]
public class StoresCollection : ICollectionFixture<Stores> { }

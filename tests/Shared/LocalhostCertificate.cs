using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace suite.tests;

/// <summary>
/// A certificate for localhost that the services are given through their CertificateFile setting,
/// trusted by the programs this test process starts the way a user would: SSL_CERT_FILE.
/// </summary>
public static class LocalhostCertificate
{
    public const string Password = "test";

    private static readonly Lazy<string> PfxFile = new(() =>
    {
        var dir = SuiteProgram.NewTempFolder();
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var pfx = Path.Combine(dir, "localhost.pfx");
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, Password));
        var pem = Path.Combine(dir, "localhost.pem");
        File.WriteAllText(pem, cert.ExportCertificatePem());
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", pem);
        return pfx;
    });

    /// <summary>
    /// The pfx file to pass as /CertificateFile; programs started after this call trust it.
    /// </summary>
    public static string PfxPath => PfxFile.Value;

    /// <summary>
    /// An HttpClient of this process that trusts the same certificate.
    /// </summary>
    public static HttpClient Client()
    {
        var trusted = X509CertificateLoader.LoadPkcs12FromFile(PfxPath, Password);
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == trusted.Thumbprint,
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Starts a service of the suite (its Run command) on the given loopback port with this
    /// certificate, logging to its folder, and waits until it answers.
    /// </summary>
    public static async Task<RunningProgram> StartService(string program, string dir, int port, params string[] extra)
    {
        var service = SuiteProgram.Start(program, dir, new[] { "Run", "/Port", port.ToString(),
            "/CertificateFile", PfxPath, "/CertificatePassword", Password, "/LogPath", dir }.Concat(extra).ToArray());
        await WaitForPing($"https://localhost:{port}", service);
        return service;
    }

    /// <summary>
    /// Waits until a service answers on its ping route.
    /// </summary>
    public static async Task WaitForPing(string address, RunningProgram service)
    {
        using var client = Client();
        for (var i = 0; i < 120; i++)
        {
            if (service.Process.HasExited) throw new Exception("service ended: " + service.Output);
            try
            {
                if ((await client.GetAsync(address + "/api/ping")).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(500);
        }
        throw new TimeoutException("no answer from " + address + ": " + service.Output);
    }
}

using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Xunit;

namespace cs_mock.Tests;

public class CsMockTests
{
    /// <summary>Starts bin/cs-mock on a free loopback port (its --urls host setting).</summary>
    private static (Process Process, string Url) StartMock()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SystemsAndNetworking.slnx")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var info = new ProcessStartInfo(Path.Combine(root, "bin", "cs-mock")) { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add("--urls");
        info.ArgumentList.Add(url);
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return (process, url);
    }

    [Fact]
    public async Task RoutesTakeBodiesWithoutTheOptionalStrings()
    {
        var (process, url) = StartMock();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(url) };
            string? ping = null;
            for (var i = 0; i < 150 && ping == null; i++)
            {
                try { ping = await http.GetStringAsync("api/ping"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.Equal("ping successful", ping);

            // Only the flags: RedirectPath and every spec string are left out.
            Assert.Equal(HttpStatusCode.OK, (await http.PutAsJsonAsync("api/capturemode", new { Enabled = false, Flush = true })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("api/diskshadows", new { LocalPath = "/a" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("api/diskshadows", new { LocalPath = "/a", RemotePath = "/r" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync("api/diskshadows", new { LocalPath = "/b" })).StatusCode);
            // Delete takes every spec with the local path.
            var delete = new HttpRequestMessage(HttpMethod.Delete, "api/diskshadows") { Content = JsonContent.Create(new { LocalPath = "/a" }) };
            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(delete)).StatusCode);
            var left = await http.GetFromJsonAsync<List<Dictionary<string, object?>>>("api/diskshadows");
            Assert.Equal(["/b"], left!.Select(x => x["localPath"]?.ToString()));
            Assert.Equal("test", await http.GetStringAsync("api/capfile"));
        }
        finally
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }
}

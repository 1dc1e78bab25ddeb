using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace VirtFsService.Tests;

/// <summary>
/// The AppStream and jitcut routes through the running service. Here nothing publishes an
/// application (whether its user has an active session is Windows') and nothing adds a jitcut.
/// </summary>
public class AppstreamRouteTests : IClassFixture<AppstreamRouteTests.Service>
{
    private readonly HttpClient _http;

    public AppstreamRouteTests(Service service) => _http = service.Running.Http;

    [Fact]
    public async Task GetAppStreamListsThePublishedApplications()
    {
        Assert.Empty(await _http.GetFromJsonAsync<List<object>>("/api/appstream"));
    }

    [Fact]
    public async Task PostAppStreamRefusesAnApplicationWithoutUserIdOrName()
    {
        var response = await _http.PostAsJsonAsync("/api/appstream", new { LaunchPath = @"C:\app.exe" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var body = await response.Content.ReadAsStringAsync();
        Assert.Contains("DisplayName is required", body);
        Assert.Contains("Id is required", body);
        Assert.Contains("UserSid is required", body);
    }

    [Fact]
    public async Task GetJitcutsListsTheJitcuts()
    {
        Assert.Empty(await _http.GetFromJsonAsync<List<object>>("/api/jitcuts"));
    }

    [Fact]
    public async Task DeleteJitcutsOfAnUnknownPackageIsNotFound()
    {
        var request = new HttpRequestMessage(HttpMethod.Delete, "/api/jitcuts") { Content = JsonContent.Create(new { PackagePath = "/nowhere/app.vhdx" }) };
        Assert.Equal(HttpStatusCode.NotFound, (await _http.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task JitcutCleanRequestOfAnUnknownPackageIsNotFound()
    {
        var response = await _http.PostAsJsonAsync("/api/jitcutcleanrequests", new { PackagePath = "/nowhere/app.vhdx" });
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    public sealed class Service : IDisposable
    {
        public RunningService Running { get; } = new();

        public void Dispose() => Running.Dispose();
    }
}

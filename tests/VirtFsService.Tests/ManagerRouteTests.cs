using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace VirtFsService.Tests;

/// <summary>
/// The routes of the managers, through one running service whose settings map two directories
/// and hold one entry without a target.
/// </summary>
public class ManagerRouteTests : IClassFixture<ManagerRouteTests.Service>
{
    public sealed class Service : IDisposable
    {
        public RunningService Running { get; } =
            new(@"%APPDATA%\Sandbox,C:\Users\alice\AppData\Roaming", "NoTargetHere", @"D:\Data , E:\Data,Copy");

        public string Log() => File.ReadAllText(Directory.GetFiles(Path.Combine(Running.Temp, "ProfileUnity")).Single());

        public void Dispose() => Running.Dispose();
    }

    private readonly Service _service;

    public ManagerRouteTests(Service service) => _service = service;

    [Fact]
    public async Task MappedDirectoriesAreTheSettingsSourceTargetPairs()
    {
        var mapped = await _service.Running.Http.GetFromJsonAsync<JsonArray>("/api/mappeddirectories");

        Assert.Equal(new[] { @"%APPDATA%\Sandbox=C:\Users\alice\AppData\Roaming", @"D:\Data=E:\Data,Copy" },
            mapped!.Select(m => $"{m!["source"]}={m["target"]}"));
        Assert.Contains("Invalid MappedDirectories entry format: NoTargetHere", _service.Log());
    }

    [Fact]
    public async Task MicroIsolationEntriesListsBothManagersEntries()
    {
        var entries = await _service.Running.Http.GetFromJsonAsync<JsonObject>("/api/microisolationentries");

        Assert.Empty(entries!["fsEntries"]!.AsArray());
        Assert.Empty(entries["regEntries"]!.AsArray());
    }

    [Fact]
    public async Task AclIsSetUpForTheRedirectPathAndItsFailuresLogged()
    {
        var redirect = Path.Combine(_service.Running.Temp, "redirect");

        var response = await _service.Running.Http.PutAsJsonAsync("/api/acl", new { Enabled = true, RedirectPath = redirect });

        // The special folders' copies are made under the redirect path; their ACLs are Windows-only.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.NotEmpty(Directory.GetDirectories(redirect));
        Assert.Contains("Failed to clone ACL for path", _service.Log());
    }
}

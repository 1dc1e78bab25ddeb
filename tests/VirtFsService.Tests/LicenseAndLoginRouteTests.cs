using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace VirtFsService.Tests;

public class LicenseAndLoginRouteTests
{
    [Fact]
    public async Task LicencesAreNotFoundWithoutALicFileAndRefusedWhenOneCantBeVerified()
    {
        using var service = new RunningService();
        var url = $"/api/licenses?pid={Environment.ProcessId}";
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync(url)).StatusCode);

        File.WriteAllText(Path.Combine(service.Folder, "Licenses", "site.lic"), "Organization=Test\nSignature=AAAA\n");
        var refused = await service.Http.GetAsync(url);
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Contains("Failed to get license.", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LoginGivesAFiveMinuteTokenForTheCallersEncryptedPidAndRefusesABadOne()
    {
        using var service = new RunningService();
        var key = File.ReadAllText(Path.Combine(service.Folder, "VirtFsService.key"));
        var pid = Environment.ProcessId;

        var answer = await service.Http.PostAsJsonAsync("/api/login",
            new { EncryptedPid = AuthServiceTests.EncryptPid(pid.ToString(), key) });
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        var token = new JwtSecurityTokenHandler().ReadJwtToken(
            (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());
        Assert.Equal(pid.ToString(), token.Claims.Single(c => c.Type == "pid").Value);
        Assert.Equal(Process.GetCurrentProcess().MainModule!.FileName, token.Claims.Single(c => c.Type == "path").Value);
        Assert.Equal("StorageAdmin", token.Claims.Single(c => c.Type == "role").Value);
        Assert.InRange(token.ValidTo, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));

        var badKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var refused = await service.Http.PostAsJsonAsync("/api/login",
            new { EncryptedPid = AuthServiceTests.EncryptPid(pid.ToString(), badKey) });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("Invalid credentials.", await refused.Content.ReadAsStringAsync());
    }
}

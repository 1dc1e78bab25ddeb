using System.Text;
using suite.tests;
using Xunit;

namespace agent_service.Tests;

public class AgentServiceTests
{
    [Fact]
    public async Task Run_Mock_ServesPackageJobStatusLogAndVersion()
    {
        var dir = SuiteProgram.NewTempFolder();
        var port = SuiteProgram.FreePort();
        var address = $"https://localhost:{port}";
        using var service = await LocalhostCertificate.StartService("agent-service", dir, port, "/Mock", "/ReleaseResourceDelayMs", "100", "/LogLevel", "Info");

        var status = SuiteProgram.Run("agent-client", dir, "Get", "Status", "/AgentAddress", address, "/LogPath", dir);
        Assert.Equal(0, status.ExitCode);
        Assert.Contains("Available", status.Output);

        var create = SuiteProgram.Run("agent-client", dir, "Create", "Package", "/AgentAddress", address, "/Name", "app1", "/Installer", "/tmp/setup.exe", "/LogPath", dir);
        Assert.Equal(0, create.ExitCode);
        var id = System.Text.RegularExpressions.Regex.Match(create.Output, "\"Id\": \"([0-9a-f-]+)\"").Groups[1].Value;
        Assert.NotEmpty(id);

        // The mock job sleeps a second, then succeeds.
        string job = "";
        for (var i = 0; i < 30 && !job.Contains("\"JobStatus\": \"Successful\""); i++)
        {
            await Task.Delay(500);
            job = SuiteProgram.Run("agent-client", dir, "Get", "Job", "/Id", id, "/AgentAddress", address, "/LogPath", dir).Output;
        }
        Assert.Contains("\"JobStatus\": \"Successful\"", job);

        using var client = LocalhostCertificate.Client();
        Assert.True((await client.GetAsync($"{address}/api/log/{id}")).IsSuccessStatusCode);
        Assert.False(string.IsNullOrWhiteSpace(await client.GetStringAsync($"{address}/api/version")));
    }

    [Fact]
    public async Task Run_PackagesThroughThePackager()
    {
        var dir = SuiteProgram.NewTempFolder();
        var port = SuiteProgram.FreePort();
        var address = $"https://localhost:{port}";
        using var service = await LocalhostCertificate.StartService("agent-service", dir, port);

        // The packager runs sample-installer without capturing; the job succeeds on the exit code it expects.
        var create = SuiteProgram.Run("agent-client", dir, "Create", "Package", "/AgentAddress", address, "/Name", "app2",
            "/Installer", Path.Combine(SuiteProgram.Bin, "sample-installer.exe"), "/InstallerArgs", "install /DoNothing /WaitMs 0 /ExitCode 3",
            "/InstallerExitCode", "3", "/DontCapture", "/DontCopyInstallerLocal", "/Path", dir, "/LogPath", dir);
        var id = System.Text.RegularExpressions.Regex.Match(create.Output, "\"Id\": \"([0-9a-f-]+)\"").Groups[1].Value;
        string job = "";
        for (var i = 0; i < 120 && !job.Contains("\"JobStatus\": \"Successful\"") && !job.Contains("\"JobStatus\": \"Failed\""); i++)
        {
            await Task.Delay(1000);
            job = SuiteProgram.Run("agent-client", dir, "Get", "Job", "/Id", id, "/AgentAddress", address, "/LogPath", dir).Output;
        }
        Assert.Contains("\"JobStatus\": \"Successful\"", job);
        Assert.Contains("\"ExitCode\": 3", job);
    }

    [Fact]
    public async Task Status_BusyAgentAnswersOne()
    {
        var dir = SuiteProgram.NewTempFolder();
        var port = SuiteProgram.FreePort();
        var address = $"https://localhost:{port}";
        using var service = await LocalhostCertificate.StartService("agent-service", dir, port, "/Mock");

        using var client = LocalhostCertificate.Client();
        var put = await client.PutAsync($"{address}/api/status", new StringContent("true", Encoding.UTF8, "application/json"));
        Assert.True(put.IsSuccessStatusCode);
        Assert.Equal(1, SuiteProgram.Run("agent-client", dir, "Get", "Status", "/AgentAddress", address, "/LogPath", dir).ExitCode);
    }

    [Fact]
    public async Task Package_WhileBusy_FailsAndLeavesTheAgentBusy()
    {
        var dir = SuiteProgram.NewTempFolder();
        var port = SuiteProgram.FreePort();
        var address = $"https://localhost:{port}";
        using var service = await LocalhostCertificate.StartService("agent-service", dir, port, "/Mock", "/ReleaseResourceDelayMs", "100", "/LogLevel", "Info");

        using var client = LocalhostCertificate.Client();
        Assert.True((await client.PutAsync($"{address}/api/status", new StringContent("true", Encoding.UTF8, "application/json"))).IsSuccessStatusCode);

        // The job gets no hold on the busy agent, so it fails, and it has nothing to give back.
        var create = SuiteProgram.Run("agent-client", dir, "Create", "Package", "/AgentAddress", address, "/Name", "app1", "/Installer", "/tmp/setup.exe", "/LogPath", dir);
        var id = System.Text.RegularExpressions.Regex.Match(create.Output, "\"Id\": \"([0-9a-f-]+)\"").Groups[1].Value;
        string job = "";
        for (var i = 0; i < 30 && !job.Contains("\"JobStatus\": \"Failed\""); i++)
        {
            await Task.Delay(500);
            job = SuiteProgram.Run("agent-client", dir, "Get", "Job", "/Id", id, "/AgentAddress", address, "/LogPath", dir).Output;
        }
        Assert.Contains("could not acquire resource", job);

        await Task.Delay(1000);
        Assert.Equal(1, SuiteProgram.Run("agent-client", dir, "Get", "Status", "/AgentAddress", address, "/LogPath", dir).ExitCode);
    }

    [Fact]
    public async Task Start_ChecksTheRestoreTokenTheAgentServiceLeft()
    {
        var dir = SuiteProgram.NewTempFolder();
        var port = SuiteProgram.FreePort();
        // Off Windows the token's Windows path is a file name in the service's working folder.
        var token = Path.Combine(dir, @"c:\windows\temp\obdetia\agent-service.restore.token");
        File.WriteAllText(token, "restore");
        using var service = await LocalhostCertificate.StartService("agent-service", dir, port, "/Mock");

        for (var i = 0; i < 60 && File.Exists(token); i++) await Task.Delay(250);
        Assert.False(File.Exists(token));
        // The last restore's status cannot be read here (no WMI), so the check leaves the agent busy.
        Assert.Equal(1, SuiteProgram.Run("agent-client", dir, "Get", "Status", "/AgentAddress", $"https://localhost:{port}", "/LogPath", dir).ExitCode);
    }

    [Fact]
    public void Help_PrintsUsage()
    {
        var (code, output) = SuiteProgram.Run("agent-service", SuiteProgram.NewTempFolder(), "Help");
        Assert.Equal(0, code);
        Assert.Contains("Install", output);
    }

    [Fact]
    public void UpdateThenReset_ChangeAndRestoreTheSettingsFile()
    {
        var dir = SuiteProgram.NewTempFolder();
        var file = Path.Combine(SuiteProgram.Bin, "agent-service.appsettings.json");
        var original = File.ReadAllText(file);
        try
        {
            Assert.Equal(0, SuiteProgram.Run("agent-service", dir, "Update", "/Port", "19999", "/ReleaseResourceDelayMs", "7", "/LogPath", dir).ExitCode);
            var updated = File.ReadAllText(file);
            Assert.Contains("\"Port\": 19999", updated);
            Assert.Contains("\"ReleaseResourceDelayMs\": 7", updated);

            Assert.Equal(0, SuiteProgram.Run("agent-service", dir, "Reset", "/LogPath", dir).ExitCode);
            Assert.Contains("\"Port\": 9074", File.ReadAllText(file));
        }
        finally
        {
            File.WriteAllText(file, original);
        }
    }
}

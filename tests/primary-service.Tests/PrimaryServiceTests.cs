using suite.tests;
using Xunit;

namespace primary_service.Tests;

/// <summary>
/// One class, so its tests run one after another: the primary keeps its agents in one file under
/// ProgramData, which this process points at a folder of its own.
/// </summary>
public class PrimaryServiceTests
{
    private readonly string _dir = SuiteProgram.NewTempFolder();

    public PrimaryServiceTests()
    {
        Environment.SetEnvironmentVariable("ProgramData", _dir);
    }

    private (int ExitCode, string Output) Client(params string[] args) =>
        SuiteProgram.Run("primary-client", _dir, args.Concat(["/LogPath", _dir]).ToArray());

    private async Task<(RunningProgram Service, string Address)> StartService(string program, params string[] extra)
    {
        var port = SuiteProgram.FreePort();
        var service = await LocalhostCertificate.StartService(program, _dir, port, new[] { "/ReleaseResourceDelayMs", "100" }.Concat(extra).ToArray());
        return (service, $"https://localhost:{port}");
    }

    private string PackagesFile(params (string Name, string ExitCode)[] entries)
    {
        var file = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".json");
        foreach (var (name, exitCode) in entries)
            Assert.Equal(0, Client("Add", "PackagesFile", "/PackagesFile", file, "/Name", name, "/Installer", "/tmp/setup.exe", "/InstallerExitCode", exitCode).ExitCode);
        return file;
    }

    [Fact]
    public async Task Agents_AddListRemoveClear_AndBatchThroughTheAgent()
    {
        var (primary, primaryAddress) = await StartService("primary-service");
        var (agent, agentAddress) = await StartService("agent-service", "/Mock");
        using (primary)
        using (agent)
        {
            Assert.Equal(0, Client("Add", "Agent", "/PrimaryAddress", primaryAddress, "/AgentAddress", agentAddress).ExitCode);
            var list = Client("List", "Agent", "/PrimaryAddress", primaryAddress);
            Assert.Contains(agentAddress, list.Output);
            Assert.Contains("Available", list.Output);

            var create = Client("Create", "Packages", "/PrimaryAddress", primaryAddress, "/PackagesFile", PackagesFile(("appA", "0"), ("appB", "0")), "/WaitForDone");
            Assert.Equal(0, create.ExitCode);
            Assert.Contains("Total:2 Pending:0 Running:0 Successful:2", create.Output);
            var id = create.Output.Trim().Split('\n').Select(l => l.Trim()).Last(l => Guid.TryParse(l, out _));
            Assert.Contains("Successful:2", Client("Status", "Packages", "/PrimaryAddress", primaryAddress, "/Id", id).Output);
            Assert.Equal(0, Client("Wait", "Packages", "/PrimaryAddress", primaryAddress, "/Id", id).ExitCode);

            Assert.Equal(0, Client("Remove", "Agent", "/PrimaryAddress", primaryAddress, "/AgentAddress", agentAddress).ExitCode);
            Assert.DoesNotContain(agentAddress, Client("List", "Agent", "/PrimaryAddress", primaryAddress).Output);
            Client("Add", "Agent", "/PrimaryAddress", primaryAddress, "/AgentAddress", agentAddress);
            Assert.Equal(0, Client("Clear", "Agent", "/PrimaryAddress", primaryAddress).ExitCode);
            Assert.DoesNotContain(agentAddress, Client("List", "Agent", "/PrimaryAddress", primaryAddress).Output);
        }
    }

    [Fact]
    public async Task Batch_NoAgentsEndsAtOnce()
    {
        var (primary, primaryAddress) = await StartService("primary-service");
        using (primary)
        {
            Client("Clear", "Agent", "/PrimaryAddress", primaryAddress);
            var create = Client("Create", "Packages", "/PrimaryAddress", primaryAddress, "/PackagesFile", PackagesFile(("appA", "0")), "/WaitForDone");
            Assert.Contains("THERE ARE NO AGENTS", create.Output);
        }
    }

    [Fact]
    public async Task Batch_FailedJobIsRetriedCaptureRetryCountTimes()
    {
        var (primary, primaryAddress) = await StartService("primary-service");
        var (agent, agentAddress) = await StartService("agent-service", "/Mock");
        using (primary)
        using (agent)
        {
            Client("Clear", "Agent", "/PrimaryAddress", primaryAddress);
            Assert.Equal(0, Client("Add", "Agent", "/PrimaryAddress", primaryAddress, "/AgentAddress", agentAddress).ExitCode);
            // The mock agent's job ends with exit code 0, so an entry expecting 5 fails.
            var create = Client("Create", "Packages", "/PrimaryAddress", primaryAddress, "/PackagesFile", PackagesFile(("bad", "5")), "/WaitForDone", "/CaptureRetryCount", "2");
            Assert.NotEqual(0, create.ExitCode);
            Assert.Contains("Failed:1", create.Output);
            // One try and two retries.
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(agent.Output, @"Info - agent_service\.PackageController\.Post\s*$", System.Text.RegularExpressions.RegexOptions.Multiline).Count);
        }
    }

    [Fact]
    public void UpdateThenReset_ChangeAndRestoreTheSettingsFile()
    {
        var dir = SuiteProgram.NewTempFolder();
        var file = Path.Combine(SuiteProgram.Bin, "primary-service.appsettings.json");
        var original = File.ReadAllText(file);
        try
        {
            Assert.Equal(0, SuiteProgram.Run("primary-service", dir, "Update", "/Port", "19999", "/ReleaseResourceDelayMs", "7", "/LogPath", dir).ExitCode);
            var updated = File.ReadAllText(file);
            Assert.Contains("\"Port\": 19999", updated);
            Assert.Contains("\"ReleaseResourceDelayMs\": 7", updated);

            Assert.Equal(0, SuiteProgram.Run("primary-service", dir, "Reset", "/LogPath", dir).ExitCode);
            Assert.Contains("\"Port\": 9075", File.ReadAllText(file));
            Assert.Contains("\"Default\": \"Debug\"", File.ReadAllText(file));
        }
        finally
        {
            File.WriteAllText(file, original);
        }
    }
}

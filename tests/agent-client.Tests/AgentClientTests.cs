using suite.tests;
using Xunit;

namespace agent_client.Tests;

public class AgentClientTests
{
    private static (int ExitCode, string Output) Run(string dir, params string[] args) =>
        SuiteProgram.Run("agent-client", dir, args.Concat(["/LogPath", dir]).ToArray());

    [Fact]
    public void Help_PrintsUsage()
    {
        var (code, output) = Run(SuiteProgram.NewTempFolder(), "Help");
        Assert.Equal(0, code);
        Assert.Contains("Create Package", output);
    }

    [Fact]
    public void ArgFile_CreateEncryptsCryptedValues()
    {
        var dir = SuiteProgram.NewTempFolder();
        var file = Path.Combine(dir, "agent-client.args.json");
        Assert.Equal(0, Run(dir, "Create", "ArgFile", "/ArgFile", file, "/Name", "app", "/Crypto", "Aes", "/CryptoKey", "k2", "/PathPassword", "pp1").ExitCode);
        var text = File.ReadAllText(file);
        Assert.Contains("\"app\"", text);
        Assert.DoesNotContain("pp1", text);
    }

    [Fact]
    public async Task CreatePackage_CommandLineWinsOverTheArgFile()
    {
        var dir = SuiteProgram.NewTempFolder();
        var port = SuiteProgram.FreePort();
        var address = $"https://localhost:{port}";
        using var service = await LocalhostCertificate.StartService("agent-service", dir, port, "/Mock");
        var file = Path.Combine(dir, "f.json");
        Assert.Equal(0, Run(dir, "Create", "ArgFile", "/ArgFile", file, "/Name", "fromfile", "/Installer", "/tmp/setup.exe", "/AgentAddress", "https://localhost:1").ExitCode);

        // The file's agent refuses connections, so the job is only made if the command line's address is used.
        var create = Run(dir, "Create", "Package", "/ArgFile", file, "/Name", "app1", "/AgentAddress", address);
        Assert.Equal(0, create.ExitCode);
        Assert.Contains("\"Name\": \"app1\"", create.Output);
    }
}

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
}

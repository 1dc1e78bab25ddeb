using suite.tests;
using Xunit;

namespace obdetia_installer.Tests;

public class ObdetiaInstallerTests
{
    private readonly string folder = SuiteProgram.NewTempFolder();

    private (int ExitCode, string Output) Run(params string[] args) => SuiteProgram.Run("obdetia-installer.exe", folder, args);

    [Fact]
    public void EulaWritesTheRtfFile()
    {
        var (exitCode, _) = Run("Eula", "/Path", Path.Combine(folder, "eula"));
        Assert.Equal(0, exitCode);
        Assert.StartsWith("{\\rtf1", File.ReadAllText(Path.Combine(folder, "eula", "EULA.rtf")));
    }

    [Fact]
    public void ExtractUnpacksTheServicesIntoTheCurrentFolderOrPath()
    {
        var (exitCode, output) = Run("Extract");
        Assert.Equal(0, exitCode);
        Assert.True(File.Exists(Path.Combine(folder, "agent-service.dll")));
        Assert.True(File.Exists(Path.Combine(folder, "primary-client.dll")));

        var x = Path.Combine(folder, "x");
        Assert.Equal(0, Run("Extract", "/Path", x).ExitCode);
        // The unpacked service runs from there with what it needs.
        var help = SuiteProgram.Run(Path.Combine(x, "primary-service.exe"), folder, "Help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("Usage    : primary-service", help.Output);
    }

    [Theory]
    [InlineData("Install")]
    [InlineData("Install", "Primary")]
    [InlineData("Install", "Agent")]
    public void InstallRefusesWithoutAcceptEula(params string[] command)
    {
        var path = Path.Combine(folder, "app");
        var (exitCode, output) = Run([.. command, "/Path", path]);
        Assert.Equal(1, exitCode);
        Assert.Contains("YOU MUST ACCEPT THE EULA", output);
        Assert.False(Directory.Exists(path));
    }

    [Theory]
    [InlineData("primaryUsername and primaryPassword are required", "Install", "Primary", "/AcceptEula")]
    [InlineData("agentUsername and agentPassword are required", "Install", "Agent", "/AcceptEula")]
    [InlineData("path cannot start with \\\\", "Install", "/AcceptEula", "/Path", "\\\\server\\share")]
    [InlineData("unexpected command 'Uninstall' subcommand 'Agent'", "Uninstall", "Agent")]
    public void CommandsAreCheckedBeforeTheyTouchTheMachine(string error, params string[] args)
    {
        var (exitCode, output) = Run(args);
        Assert.NotEqual(0, exitCode);
        Assert.Contains(error, output);
    }

    [Fact]
    public void InstallReachesTheRegistryThenRemovesItsTempFolder()
    {
        var temp = Path.Combine(folder, "temp");
        Directory.CreateDirectory(temp);
        var (exitCode, output) = Run("Install", "Agent", "/AcceptEula", "/NoAuth", "/Temp", temp, "/Path", Path.Combine(folder, "app"));
        Assert.NotEqual(0, exitCode);
        Assert.Contains("RUNNING UNINSTALL BEFORE INSTALL", output);
        Assert.Contains("PlatformNotSupportedException: Registry", output);
        Assert.False(Directory.Exists(temp));
    }
}

using System.Diagnostics;
using suite.tests;
using Xunit;

namespace sample_installer.Tests;

public class SampleInstallerTests
{
    private readonly string folder = SuiteProgram.NewTempFolder();

    private (int ExitCode, string Output) Run(params string[] args) => SuiteProgram.Run("sample-installer.exe", folder, args);

    [Fact]
    public void DoNothingWaitsThenExitsWithTheGivenCode()
    {
        var app = Path.Combine(folder, "app");
        var watch = Stopwatch.StartNew();
        var (exitCode, output) = Run("install", "/DoNothing", "/ExitCode", "3", "/WaitMs", "1500", "/Path", app);
        Assert.Equal(3, exitCode);
        Assert.True(watch.ElapsedMilliseconds >= 1500);
        Assert.Contains("do nothing is true, done", output);
        Assert.False(Directory.Exists(app));
    }

    [Fact]
    public void AFailedInstallRollsBackAndExitsMinusOneWhateverExitCodeWasAsked()
    {
        var app = Path.Combine(folder, "app");
        var (exitCode, output) = Run("install", "/Path", app, "/ExitCode", "3");
        // Files and shortcuts are written first; the registry is refused here (Windows-only).
        Assert.Equal(255, exitCode);
        Assert.True(output.IndexOf("FileSystemContent.Install") < output.IndexOf("RegistryContent.Install"));
        Assert.Contains("PlatformNotSupportedException", output);
        Assert.Contains("will now attempt to cleanup/uninstall", output);
        Assert.False(Directory.Exists(app));
        Assert.Empty(Directory.GetFiles(folder, "*.lnk"));
    }

    [Fact]
    public void UninstallRunsEveryStepDespiteFailuresAndLeavesACleanupScript()
    {
        var app = Path.Combine(folder, "app");
        Directory.CreateDirectory(Path.Combine(app, "sub"));
        File.WriteAllText(Path.Combine(app, "sample-app.exe"), "x");
        File.WriteAllText(Path.Combine(folder, "sample app A.lnk"), "x");
        var (exitCode, output) = Run("uninstall", "/Path", app);
        Assert.Equal(0, exitCode);
        Assert.Contains("warning :", output);
        Assert.False(Directory.Exists(app));
        Assert.False(File.Exists(Path.Combine(folder, "sample app A.lnk")));
        var script = File.ReadAllText(Path.Combine(Path.GetTempPath(), "sample-installer-cleanup.bat"));
        Assert.Contains($"RMDIR /s /q \"{app}\"", script);
    }

    [Fact]
    public void NoCommandPrintsUsage()
    {
        var (exitCode, output) = Run();
        Assert.Equal(0, exitCode);
        Assert.Contains("Usage: sample-installer Install", output);
    }
}

using suite.tests;
using Xunit;

namespace obdetia_integration_test.Tests;

public class IntegrationTestTests
{
    [Fact]
    public void Help_PrintsUsage()
    {
        var (exitCode, output) = SuiteProgram.Run("obdetia-integration-test", SuiteProgram.NewTempFolder(), "Help");
        Assert.Equal(0, exitCode);
        Assert.Contains("CreatePackage", output);
    }

    /// <summary>
    /// The run as a user starts it: the services take their certificate from the settings file
    /// beside them and the clients trust it through SSL_CERT_FILE; the packager finds cs-mock through
    /// VirtFsService's shipped settings file. It runs from a copy of bin/, so the settings files are
    /// this test's own, and in a network namespace of its own where one can be made, since the run
    /// uses the services' default ports.
    /// </summary>
    [Fact]
    public void CreatePackage_ReportsTheBatchAndEndsEveryProgramItStarted()
    {
        var dir = SuiteProgram.NewTempFolder();
        var bin = Path.Combine(dir, "bin");
        foreach (var folder in Directory.GetDirectories(SuiteProgram.Bin, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(folder.Replace(SuiteProgram.Bin, bin));
        foreach (var file in Directory.GetFiles(SuiteProgram.Bin, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(SuiteProgram.Bin, bin));
        File.WriteAllText(Path.Combine(bin, "appsettings.json"),
            $"{{ \"CertificateFile\": \"{LocalhostCertificate.PfxPath}\", \"CertificatePassword\": \"{LocalhostCertificate.Password}\" }}");
        Environment.SetEnvironmentVariable("ProgramData", dir);
        var testFolder = Path.Combine(dir, "test");

        string[] run = [Path.Combine(bin, "obdetia-integration-test"), "CreatePackage", "/TestFolder", testFolder];
        if (File.Exists("/usr/bin/unshare") && SuiteProgram.Run("/usr/bin/unshare", dir, "-n", "true").ExitCode == 0)
            run = ["/usr/bin/unshare", "-n", "sh", "-c", "ip link set lo up && exec \"$0\" \"$@\"", .. run];
        using var integrationTest = SuiteProgram.Start(run[0], dir, run[1..]);
        Assert.True(integrationTest.Process.WaitForExit(600_000), integrationTest.Output);

        var left = Running(bin);
        foreach (var process in left) process.Kill();
        Directory.Delete(bin, true);
        Assert.Empty(left);
        var output = integrationTest.Output;
        Assert.Contains("Batch Job Report", output);
        Assert.Contains("Total:1 ", output);
        Assert.Contains("RunLocation:'localhost'", output);
        Assert.Equal(output.Contains("Successful:1 "), integrationTest.Process.ExitCode == 0);
        Assert.Single(Directory.GetFiles(testFolder, "*obdetia-integration-test.exe.log"));
    }

    /// <summary>
    /// The processes whose program file is in the folder, a moment after the run ended.
    /// </summary>
    private static System.Diagnostics.Process[] Running(string folder)
    {
        Thread.Sleep(1000);
        return Directory.GetDirectories("/proc")
            .Where(p => int.TryParse(Path.GetFileName(p), out _))
            .Where(p => { try { return new FileInfo(Path.Combine(p, "exe")).LinkTarget?.StartsWith(folder) == true; } catch { return false; } })
            .Select(p => System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(p))))
            .ToArray();
    }
}

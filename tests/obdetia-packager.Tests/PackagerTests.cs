using System.Text.RegularExpressions;
using suite.tests;
using Xunit;

namespace obdetia_packager.Tests;

public class PackagerTests(PuMock pu) : IClassFixture<PuMock>
{
    private string[] Pu => ["/PuAddress", pu.Address, "/PuUsername", "test", "/PuPassword", "correct"];

    [Fact]
    public void PackageWithoutCaptureRunsTheInstaller()
    {
        var folder = SuiteProgram.NewTempFolder();
        var (code, output) = Packager.Run(folder, ["Package", "/Name", "sample", "/Path", Path.Combine(folder, "out"), "/DontCapture",
            "/Installer", Packager.SampleInstaller, "/InstallerArgs", "install /DoNothing /ExitCode 7", "/InstallerExitCode", "7",
            "/DontCopyInstallerLocal", .. Pu]);

        // The expected exit code is success, and the program answers with it.
        Assert.Equal(7, code);
        Assert.Contains("do nothing is true", output);
        Assert.False(Directory.Exists(Path.Combine(folder, "out")), output);
    }

    [Fact]
    public void ArgFileIsSavedEncryptedAndPackageReadsItBack()
    {
        var folder = SuiteProgram.NewTempFolder();
        var argFile = Path.Combine(folder, "obdetia-packager.args.json");
        var (code, output) = Packager.Run(folder, ["ArgFile", "/ArgFile", argFile, "/CryptoKey", "secret", "/Path", Path.Combine(folder, "out"),
            "/DontCapture", "/DontCopyInstallerLocal", "/Installer", Packager.SampleInstaller, "/InstallerArgs", "install /DoNothing", .. Pu]);
        Assert.Equal(0, code);
        Assert.DoesNotContain("correct", File.ReadAllText(argFile));

        // The profile server's credentials come from the file: they only log in when decrypted.
        (code, output) = Packager.Run(folder, "Package", "/ArgFile", argFile, "/CryptoKey", "secret", "/Name", "fromfile");
        Assert.True(code == 0, output);
        Assert.Contains("do nothing is true", output);

        (code, output) = Packager.Run(folder, "Package", "/ArgFile", argFile, "/CryptoKey", "wrong", "/Name", "fromfile");
        Assert.NotEqual(0, code);
        Assert.Contains("did not decrypt", output);
    }

    [Fact]
    public void InstallerSlotsRunInOrderWithTheirOwnArgsAndExitCodes()
    {
        var folder = SuiteProgram.NewTempFolder();
        var record = Path.Combine(folder, "ran.txt");
        // One installer file a slot: each is copied to the installer folder before it runs.
        string Script(string name)
        {
            var script = Path.Combine(folder, name + ".sh");
            File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> {record}\nexit $2\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return script;
        }
        string[] common = ["Package", "/Name", "slots", "/Path", Path.Combine(folder, "out"), "/DontCapture", .. Pu];

        var (code, output) = Packager.Run(folder, [.. common, "/Installer", Script("a"), "/InstallerArgs", "one 0",
            "/Installer3", Script("c"), "/InstallerArgs3", "three 5", "/InstallerExitCode3", "5",
            "/Installer10", Script("j"), "/InstallerArgs10", "ten 4", "/InstallerExitCode10", "4"]);
        Assert.True(code == 4, output);
        Assert.Equal(["one", "three", "ten"], File.ReadAllLines(record));

        // An installer that ends with another code than expected stops the run with that code.
        File.Delete(record);
        (code, output) = Packager.Run(folder, [.. common, "/Installer", Script("a"), "/InstallerArgs", "one 3",
            "/Installer2", Script("b"), "/InstallerArgs2", "two 0"]);
        Assert.Equal(3, code);
        Assert.Equal(["one"], File.ReadAllLines(record));
    }

    [Fact]
    public void AnInstallerThatRunsTooLongIsATimeout()
    {
        var folder = SuiteProgram.NewTempFolder();
        var started = DateTime.UtcNow;
        var (code, output) = Packager.Run(folder, ["Package", "/Name", "slow", "/Path", Path.Combine(folder, "out"), "/DontCapture",
            "/Installer", Packager.SampleInstaller, "/InstallerArgs", "install /DoNothing /WaitMs 60000", "/DontCopyInstallerLocal",
            "/InstallerTimeoutMs", "1500", .. Pu]);

        // -202983453 (TimeoutErrorCode) as a process exit code here keeps its low byte.
        Assert.True(code == (-202983453 & 0xFF), output);
        Assert.Contains("installer did not complete in time '1500'", output);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(50));
    }

    [Fact]
    public void PackageNamesItsFilesAndDiskAndUndoesWhatItMadeWhenAStepFails()
    {
        var folder = SuiteProgram.NewTempFolder();
        Packager.WriteUnreachableServiceSettings(folder);
        // 40 characters with characters no file name may hold.
        const string name = "Sample/Application Name For Tests 123456";
        var (code, output) = Packager.Run(folder, "Package", "/Name", name, "/Type", "vhd", "/Path", Path.Combine(folder, "out"),
            "/NoSystemRestore", "/Installer", Packager.SampleInstaller, "/InstallerArgs", "install /DoNothing");

        var stamp = Regex.Match(output, @"FullFileNameWoExt\s*: SampleApplication Name For Tests 123456_(\d{14})").Groups[1].Value;
        Assert.True(stamp.Length == 14, output);
        var full = $"SampleApplication Name For Tests 123456_{stamp}";
        var staging = Path.Combine(folder, "tmp", "ObdetiaStaging", full);
        Assert.Matches($@"StagingVhdFile\s*: {Regex.Escape(Path.Combine(staging, full + ".vhd"))}", output);
        Assert.Matches($@"FinalVhdFile\s*: {Regex.Escape(Path.Combine(folder, "out", full, full + ".vhd"))}", output);
        Assert.Matches($@"StagingXmlFile\s*: {Regex.Escape(Path.Combine(staging, full + ".package.xml"))}", output);
        // A display name over 32 characters gives a label of the name's start and the time stamp.
        Assert.Contains($"label     : SampleApplication_{stamp}", output);

        // Here the run ends at the container service's restart (a Windows service); what it made
        // before is undone.
        Assert.NotEqual(0, code);
        Assert.Contains("vhd_df.Vhd.Mount", output);
        Assert.Contains("cs_client.CsWinClient.Restart", output);
        Assert.Contains("PlatformNotSupportedException ServiceController", output);
        Assert.False(File.Exists(Path.Combine(staging, full + ".vhd")));
        Assert.False(Directory.Exists(Path.Combine(folder, "out", full)));
        Assert.Empty(Directory.GetDirectories(Path.Combine(folder, "tmp", "obdetia")));
    }

    [Fact]
    public void AnExtendThatFailsKeepsTheEarlierPackage()
    {
        var folder = SuiteProgram.NewTempFolder();
        Packager.WriteUnreachableServiceSettings(folder);
        // An earlier package: its disk and description in its final folder.
        var final = Directory.CreateDirectory(Path.Combine(folder, "out", "app_20260101000000")).FullName;
        var disk = Path.Combine(final, "app_20260101000000.vhd");
        vhd_df.Vhd.Create(disk, "app_20260101000000", 1, false, false);
        File.WriteAllText(Path.Combine(final, "app_20260101000000.package.xml"), "<PackageXml />");

        var (code, output) = Packager.Run(folder, "Package", "/Name", "app", "/Type", "vhd", "/Path", disk,
            "/NoSystemRestore", "/Installer", Packager.SampleInstaller, "/InstallerArgs", "install /DoNothing");

        // The extend ends at the container service's restart here, as a new package does; its undo
        // leaves the earlier package where it was.
        Assert.NotEqual(0, code);
        Assert.Contains("PlatformNotSupportedException ServiceController", output);
        Assert.True(File.Exists(disk), output);
        Assert.True(File.Exists(Path.Combine(final, "app_20260101000000.package.xml")), output);
    }
}

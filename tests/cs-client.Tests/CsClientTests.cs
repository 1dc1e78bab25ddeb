using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace cs_client.Tests;

public class CsClientTests : IClassFixture<MockFixture>
{
    private readonly MockFixture mock;

    public CsClientTests(MockFixture mock) => this.mock = mock;

    private static List<string> Shadows(string output) =>
        JsonDocument.Parse(output).RootElement.EnumerateArray().Select(x => x.GetProperty("LocalPath").GetString()!).ToList();

    [Fact]
    public void DiskShadowsAreAddedListedAndDeleted()
    {
        var local = Path.Combine(mock.Folder, "disk.vhdx");
        Assert.Equal(0, mock.Client("CreateDiskShadow", "/LocalPath", local, "/RemotePath", "//server/share/disk.vhdx").ExitCode);
        var listed = mock.Client("GetDiskShadows");
        Assert.Equal(0, listed.ExitCode);
        Assert.Contains(local, Shadows(listed.Output));

        Assert.Equal(0, mock.Client("DeleteDiskShadow", "/LocalPath", local).ExitCode);
        Assert.DoesNotContain(local, Shadows(mock.Client("GetDiskShadows").Output));
    }

    [Fact]
    public void PingAndCaptureGoThrough()
    {
        var package = Path.Combine(mock.Folder, "package");
        Assert.Equal(0, mock.Client("Ping").ExitCode);
        Assert.Equal(0, mock.Client("BeginCapture", "/Folder", package, "/NoHCCapture").ExitCode);
        Assert.True(Directory.Exists(package));
        Assert.Equal(0, mock.Client("EndCapture").ExitCode);
    }

    [Fact]
    public void DownloadCapReplacesOldCapFilesOnly()
    {
        var folder = Path.Combine(mock.Folder, "caps");
        Directory.CreateDirectory(folder);
        foreach (var name in new[] { "old.cap", "old.cap.opt", "keep.capx" })
        {
            File.WriteAllText(Path.Combine(folder, name), "old");
        }

        // A bare name is a file in the current folder, where the settings file names the mock.
        File.Copy(Path.Combine(mock.Folder, "VirtFsService.dll.config"), Path.Combine(folder, "VirtFsService.dll.config"));
        Assert.Equal(0, Programs.Run("cs-client", folder, "DownloadCap", "/File", "new.cap").ExitCode);

        Assert.Equal(["keep.capx", "new.cap", "VirtFsService.dll.config"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal("test", File.ReadAllText(Path.Combine(folder, "new.cap")));
    }

    [Fact]
    public void TestCommandPasses()
    {
        Assert.Equal(0, mock.Client("Test", "/TestFolder", Path.Combine(mock.Folder, "selftest")).ExitCode);
    }
}

public class CsClientLocalTests
{
    private readonly string folder = Directory.CreateTempSubdirectory("cs-client-local-").FullName;

    private static List<string> Strings(XDocument xml, string scope, string name) =>
        xml.Descendants(scope).Descendants("setting").Single(x => x.Attribute("name")!.Value == name).Descendants("string").Select(x => x.Value).ToList();

    private static string Value(XDocument xml, string name) =>
        xml.Descendants("setting").Single(x => x.Attribute("name")!.Value == name).Element("value")!.Value;

    [Fact]
    public void ConfigureAndUnconfigureEditTheServiceSettingsFile()
    {
        var file = Path.Combine(folder, "VirtFsService.dll.config");
        File.WriteAllText(file, Settings.VirtFsService("http://127.0.0.1:1"));

        // Configure names the file; an entry that differs only in case is not added twice.
        Assert.Equal(0, Programs.Run("cs-client", Path.GetTempPath(), "Configure", "/File", file, "/IgnoredFsPaths", @"C:\Apps\*.*,c:\windows\temp\*.*",
            "/IgnoredRegPaths", @"Software\Test", "/DifferentialPaths", @"%APPDATA%\Vendor", "/RecordFlexappData", "false", "/EnableDynamicPriorityManagement").ExitCode);
        var xml = XDocument.Load(file);
        Assert.Equal([@"C:\Windows\Temp\*.*", @"C:\Apps\*.*"], Strings(xml, "userSettings", "IgnoredFsPaths"));
        Assert.Equal(["Winlogon", @"Software\Test"], Strings(xml, "userSettings", "IgnoredRegPaths"));
        Assert.Equal([@"%APPDATA%\Vendor"], Strings(xml, "applicationSettings", "DifferentialPaths"));
        Assert.Equal(("False", "True"), (Value(xml, "RecordFlexappData"), Value(xml, "EnableDynamicPriorityManagement")));

        // Unconfigure finds the file in the current folder.
        Assert.Equal(0, Programs.Run("cs-client", folder, "Unconfigure", "/IgnoredFsPaths", @"c:\apps\*.*", "/DifferentialPaths", @"%APPDATA%\Vendor").ExitCode);
        xml = XDocument.Load(file);
        Assert.Equal([@"C:\Windows\Temp\*.*"], Strings(xml, "userSettings", "IgnoredFsPaths"));
        Assert.Empty(Strings(xml, "applicationSettings", "DifferentialPaths"));
    }

    [Fact]
    public void ConfigureEditsTheSettingsFileTheBuildShips()
    {
        var file = Path.Combine(folder, "VirtFsService.dll.config");
        File.Copy(Path.Combine(Programs.Bin, "VirtFsService.dll.config"), file);

        Assert.Equal(0, Programs.Run("cs-client", folder, "Configure", "/File", file, "/IgnoredRegPaths", @"Software\Test", "/EnableDynamicPriorityManagement", "false").ExitCode);
        var xml = XDocument.Load(file);
        Assert.Equal(@"Software\Test", Strings(xml, "userSettings", "IgnoredRegPaths").Last());
        Assert.Equal("False", Value(xml, "EnableDynamicPriorityManagement"));
    }

    [Fact]
    public void GetSentinelBlockSizeReadsZenroRiosSettings()
    {
        File.WriteAllText(Path.Combine(folder, "ZenroRio.dll.config"), """
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <applicationSettings>
                <ZenroRio.Properties.Settings>
                  <setting name="DiskShadowCachePath" serializeAs="String"><value>/tmp/shadows</value></setting>
                  <setting name="DiskShadowBlockSizeBytes" serializeAs="String"><value>65536</value></setting>
                </ZenroRio.Properties.Settings>
              </applicationSettings>
            </configuration>
            """);
        var result = Programs.Run("cs-client", folder, "GetSentinelBlockSize");
        Assert.Equal(0, result.ExitCode);
        Assert.Equal("65536", result.Output.Trim());
    }

    [Fact]
    public void PingFailsWhenTheServiceDoesNotAnswer()
    {
        File.WriteAllText(Path.Combine(folder, "VirtFsService.dll.config"), Settings.VirtFsService($"http://127.0.0.1:{Programs.FreePort()}"));
        Assert.NotEqual(0, Programs.Run("cs-client", folder, "Ping").ExitCode);
    }
}

using receiver_client;
using Xunit;

public class ReceiverClientTests
{
    [Fact]
    public void AddObdetiaImportIsStoredByReceiverMockOverHttps()
    {
        var dir = Programs.TempDir();
        var (cert, key) = Programs.LocalhostCertificate(dir);
        var port = Programs.FreePort();
        var logs = Path.Combine(dir, "mock-logs");
        using var mock = new Service("receiver-mock", port, new Dictionary<string, string>
        {
            ["Kestrel__Endpoints__Https__Url"] = $"https://localhost:{port}",
            ["Kestrel__Certificates__Default__Path"] = cert,
            ["Kestrel__Certificates__Default__KeyPath"] = key,
        }, "/LogLevel", "Debug", "/LogPath", logs);

        // No /DetailName: the import goes with empty detail lists, as it does when the shell gives none.
        var add = Programs.Run("receiver-client", new Dictionary<string, string> { ["SSL_CERT_FILE"] = cert },
            "AddObdetiaImport", "/Address", $"https://localhost:{port}", "/InstallerName", Path.Combine(dir, "setup.exe"),
            "/Args", "/S", "/MaxUsers", "5", "/SupportExpires", "02/19/2040");
        Assert.True(add.Code == 0, add.Err);

        Assert.Contains("add successful", mock.Output);
        var log = string.Join("\n", Directory.GetFiles(logs).Select(f => File.ReadAllText(f)));
        Assert.Contains("InstallerName : setup.exe", log);
    }

    [Fact]
    public void BuildObdetiaDataImportTakesLicenceDataFromPuMockUnlessGiven()
    {
        var port = Programs.FreePort();
        var address = $"http://127.0.0.1:{port}";
        using var pu = new Service("pu-mock", port, new Dictionary<string, string> { ["Kestrel__Endpoints__Http__Url"] = address },
            "/LogPath", Programs.TempDir());

        var import = ReceiverClient.BuildObdetiaDataImport("/nowhere/setup.exe", "/S", maxUsers: 7,
            detailName1: "color", detailValue1: "blue", puAddress: address, puUsername: "test", puPassword: "correct");

        Assert.Equal("setup.exe", import.InstallerName);
        Assert.Equal("EXAMPLEDEV", import.Organization);
        Assert.Equal("Perpetual", import.LicenseType);
        Assert.Equal(7, import.MaxUsers);
        Assert.Equal(new DateTime(2040, 2, 19), import.SupportExpires);
        Assert.Equal(["color"], import.DetailNames);

        var refused = ReceiverClient.BuildObdetiaDataImport("setup.exe", puAddress: address, puUsername: "test", puPassword: "wrong");
        Assert.Null(refused.Organization);
        Assert.Null(refused.MaxUsers);
    }

    [Theory]
    [InlineData("receiver-mock", "Usage    : receiver-mock [command]")]
    [InlineData("receiver-client", "/SupportExpires <mm/dd/yyyy>")]
    public void HelpPrintsUsage(string program, string usage)
    {
        var help = Programs.Run(program, null, "Help");
        Assert.Equal(0, help.Code);
        Assert.Contains(usage, help.Out + help.Err);
    }
}

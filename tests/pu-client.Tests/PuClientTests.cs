using System.Net.Http.Json;
using System.Text.Json;
using suite.tests;
using Xunit;

public class PuClientTests(PuMock mock) : IClassFixture<PuMock>
{
    const string SampleXml = """
        <?xml version="1.0" encoding="utf-8"?>
        <Package Version="2">
          <Id>local</Id>
          <DisplayName>notepad-1.0</DisplayName>
          <PackageType>VhdxO</PackageType>
          <History><string>created</string><string>updated</string></History>
          <Icon>AQID</Icon>
        </Package>
        """;

    string[] Login(string password = "correct") => ["/Address", mock.Address, "/Username", "test", "/Password", password];

    (int Code, string Out, string Err) PuClient(params string[] args) => Programs.Run("pu-client", args);

    [Fact]
    public void AddsFromXmlAndJsonGetsBothFormsListsAndRemoves()
    {
        var dir = Programs.TempDir();
        File.WriteAllText(Path.Combine(dir, "in.xml"), SampleXml);

        var add = PuClient(["AddPackage", "/File", Path.Combine(dir, "in.xml"), .. Login()]);
        Assert.Equal(0, add.Code);
        var id = add.Out.Trim();
        Assert.Matches("^[0-9a-f]{32}$", id);

        var json = Path.Combine(dir, "out", "p.json");
        var get = PuClient(["GetPackage", "/Id", id, "/File", json, .. Login()]);
        Assert.Equal(0, get.Code);
        Assert.Contains("\"Name\": \"notepad-1.0\"", get.Out);
        Assert.Contains("\"History\": \"created\\nupdated\"", File.ReadAllText(json));

        var xml = Path.Combine(dir, "out", "p.xml");
        Assert.Equal(0, PuClient(["GetPackage", "/Id", id, "/File", xml, .. Login()]).Code);
        var xmlText = File.ReadAllText(xml);
        Assert.Contains("<PackageType>VhdxO</PackageType>", xmlText);
        Assert.Contains("<Icon>AQID</Icon>", xmlText);

        var fromJson = PuClient(["AddPackage", "/File", json, .. Login()]).Out.Trim();
        var fromXml = PuClient(["AddPackage", "/File", xml, .. Login()]).Out.Trim();
        var list = PuClient(["GetPackages", .. Login()]);
        Assert.Equal(0, list.Code);
        foreach (var x in new[] { id, fromJson, fromXml }) Assert.Contains(x, list.Out);

        Assert.Equal(0, PuClient(["RemovePackage", "/Id", id, .. Login()]).Code);
        Assert.Equal(255, PuClient(["GetPackage", "/Id", id, .. Login()]).Code);
    }

    [Fact]
    public void GetPackageWritesABareFileNameInTheCurrentFolder()
    {
        var dir = SuiteProgram.NewTempFolder();
        File.WriteAllText(Path.Combine(dir, "in.xml"), SampleXml);
        var id = PuClient(["AddPackage", "/File", Path.Combine(dir, "in.xml"), .. Login()]).Out.Trim();

        Assert.Equal(0, SuiteProgram.Run("pu-client", dir, ["GetPackage", "/Id", id, "/File", "out.xml", .. Login()]).ExitCode);
        Assert.Contains("<DisplayName>notepad-1.0</DisplayName>", File.ReadAllText(Path.Combine(dir, "out.xml")));
    }

    [Fact]
    public void ReadsBothLicenceInfosAndAddsToConfig()
    {
        var open = PuClient("LicenseInfo", "/Address", mock.Address);
        Assert.Equal(0, open.Code);
        Assert.Contains("\"RegisteredTo\": \"EXAMPLEDEV\"", open.Out);

        var closed = PuClient(["LicenseInfo2", .. Login()]);
        Assert.Equal(0, closed.Code);
        Assert.Contains("\"Name\": \"Support Ends\"", closed.Out);

        Assert.Equal(0, PuClient(["AddFlexAppToConfig", "/ConfigurationName", "cfg", "/PackageName", "p", "/PackageId", "1", .. Login()]).Code);
    }

    [Fact]
    public void RefusesAWrongPassword()
    {
        var refused = PuClient(["LicenseInfo2", .. Login("wrong")]);
        Assert.NotEqual(0, refused.Code);
        Assert.Contains("unable to authenticate", refused.Err);
        Assert.Equal(255, PuClient(["GetPackages", .. Login("wrong")]).Code);
    }

    [Fact]
    public void SelfTestPasses()
    {
        var test = PuClient(["Test", "/TestFolder", Path.Combine(Programs.TempDir(), "t"), .. Login()]);
        Assert.True(test.Code == 0, test.Err);
        Assert.Contains("TEST COMPLETED WITHOUT ERRORS", test.Err);
    }

    [Fact]
    public async Task MockAnswersAuthNotFoundAndUnforcedDeleteInTheEnvelope()
    {
        using var http = new HttpClient { BaseAddress = new Uri(mock.Address) };
        async Task<JsonElement> Body(Task<HttpResponseMessage> call) => await (await call).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        string Type(JsonElement e) => e.GetProperty("type").GetString()!;
        string Message(JsonElement e) => e.GetProperty("message").GetString()!;

        var form = (string user, string pass) => new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = user, ["password"] = pass });
        Assert.Equal("success", Type(await Body(http.PostAsync("authenticate", form("test", "correct")))));
        Assert.Equal("error", Type(await Body(http.PostAsync("authenticate", form("test", "Correct")))));

        Assert.Equal("not found", Message(await Body(http.GetAsync("api/FlexAppPackage/nope"))));
        Assert.Equal("not found", Message(await Body(http.DeleteAsync("api/FlexAppPackage/nope?force=true"))));

        // A package with only a name: the model's other non-nullable strings are not required fields.
        var added = await Body(http.PostAsJsonAsync("api/FlexAppPackage", new { Name = "n" }));
        var id = added.GetProperty("tag").GetProperty("id").GetString();
        Assert.Equal("not forced", Message(await Body(http.DeleteAsync($"api/FlexAppPackage/{id}?force=True"))));
        Assert.Equal("success", Type(await Body(http.DeleteAsync($"api/FlexAppPackage/{id}?force=true"))));
    }

    [Theory]
    [InlineData("pu-mock", "Usage    : pu-mock [command]")]
    [InlineData("pu-client", "pu-client AddPackage /File")]
    public void HelpPrintsUsage(string program, string usage)
    {
        var help = Programs.Run(program, "Help");
        Assert.Equal(0, help.Code);
        Assert.Contains(usage, help.Out + help.Err);
    }
}

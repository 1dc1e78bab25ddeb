using System.Security.Cryptography.X509Certificates;
using suite.tests;
using Xunit;

namespace primary_client.Tests;

public class PrimaryClientTests
{
    private static (int ExitCode, string Output) Run(string dir, params string[] args) =>
        SuiteProgram.Run("primary-client", dir, args.Concat(["/LogPath", dir]).ToArray());

    [Fact]
    public void Help_PrintsUsage()
    {
        var (code, output) = Run(SuiteProgram.NewTempFolder(), "Help");
        Assert.Equal(0, code);
        Assert.Contains("Add PackagesFile", output);
    }

    [Theory]
    [InlineData("packages.json")]
    [InlineData("packages.csv")]
    public void PackagesFile_AddListRemoveClear(string name)
    {
        var dir = SuiteProgram.NewTempFolder();
        var file = Path.Combine(dir, name);
        Assert.Equal(0, Run(dir, "Add", "PackagesFile", "/PackagesFile", file, "/Name", "app1", "/Installer", "/tmp/a.exe").ExitCode);
        Assert.Equal(0, Run(dir, "Create", "PackagesFile", "/PackagesFile", file, "/Name", "app2", "/InstallerExitCode", "3").ExitCode);
        var text = File.ReadAllText(file);
        Assert.Contains("app1", text);
        Assert.Contains("app2", text);

        Assert.Equal(0, Run(dir, "List", "PackagesFile", "/PackagesFile", file).ExitCode);
        Assert.Equal(0, Run(dir, "Remove", "PackagesFile", "/PackagesFile", file, "/Name", "app1").ExitCode);
        text = File.ReadAllText(file);
        Assert.DoesNotContain("app1", text);
        Assert.Contains("app2", text);

        Assert.Equal(0, Run(dir, "Clear", "PackagesFile", "/PackagesFile", file).ExitCode);
        Assert.DoesNotContain("app2", File.ReadAllText(file));
    }

    [Fact]
    public void PackagesFile_UnknownExtensionIsRefused()
    {
        var dir = SuiteProgram.NewTempFolder();
        Assert.NotEqual(0, Run(dir, "Add", "PackagesFile", "/PackagesFile", Path.Combine(dir, "p.txt"), "/Name", "a").ExitCode);
    }

    [Fact]
    public void PackagesFile_CryptedValuesNeedTheKey()
    {
        var dir = SuiteProgram.NewTempFolder();
        var file = Path.Combine(dir, "p.json");
        Assert.Equal(0, Run(dir, "Add", "PackagesFile", "/PackagesFile", file, "/Name", "app", "/PuPassword", "s3cret", "/Crypto", "Aes", "/CryptoKey", "k1").ExitCode);
        Assert.DoesNotContain("s3cret", File.ReadAllText(file));

        Assert.Equal(0, Run(dir, "List", "PackagesFile", "/PackagesFile", file, "/Crypto", "Aes", "/CryptoKey", "k1").ExitCode);
        Assert.NotEqual(0, Run(dir, "List", "PackagesFile", "/PackagesFile", file, "/Crypto", "Aes", "/CryptoKey", "wrong").ExitCode);
    }

    [Fact]
    public void DefaultsJson_CreateAndList()
    {
        var dir = SuiteProgram.NewTempFolder();
        var file = Path.Combine(dir, "defaults.json");
        Assert.Equal(0, Run(dir, "Create", "DefaultsJson", "/DefaultsJson", file, "/CryptoKey", "k", "/MailServer", "smtp.local", "/PrimaryPassword", "pw1").ExitCode);
        var text = File.ReadAllText(file);
        Assert.Contains("smtp.local", text);
        Assert.DoesNotContain("pw1", text);

        var (code, output) = Run(dir, "List", "DefaultsJson", "/DefaultsJson", file, "/CryptoKey", "k");
        Assert.Equal(0, code);
        Assert.Contains("smtp.local", output);
    }

    [Fact]
    public void Certificate_CreateWritesPfx()
    {
        var dir = SuiteProgram.NewTempFolder();
        var file = Path.Combine(dir, "service.pfx");
        Assert.Equal(0, Run(dir, "Create", "Certificate", "/CertificateFile", file, "/CertificatePassword", "pw").ExitCode);
        using var cert = X509CertificateLoader.LoadPkcs12FromFile(file, "pw");
        Assert.True(cert.HasPrivateKey);

        Assert.Equal(99, Run(dir, "Create", "Certificate").ExitCode);
    }

    [Fact]
    public void Certificate_CreateWritesABareFileNameInTheCurrentFolder()
    {
        var dir = SuiteProgram.NewTempFolder();
        Assert.Equal(0, Run(dir, "Create", "Certificate", "/CertificateFile", "f.pfx").ExitCode);
        Assert.True(File.Exists(Path.Combine(dir, "f.pfx")));
    }
}

using System.Security.Cryptography;
using VirtFsService.Licensing;
using Xunit;

namespace VirtFsService.Tests;

public class LicensingTests
{
    [Fact]
    public void ALicenceThatCantBeVerifiedIsRefused()
    {
        Assert.Throws<CryptographicException>(() =>
            LicenseManager.ConvertLicenseCode("Organization=Test\nValidUntil=2099-12-31\nSignature=AAAA"));
    }

    [Fact]
    public void AProcessThatIsNotTheProfileClientIsNot()
    {
        Assert.False(ProUManager.CheckProfileUnity(Environment.ProcessId));
        Assert.False(ProUManager.CheckProfileUnity(int.MaxValue));
    }
}

// Stand-in for the licence check: a licence is accepted only when its signature verifies against the
// maker's licence signing key, and neither that key nor the layout of a .lic file is in this
// repository. So no licence can be verified here, and every one is refused (never passed).
using System.IO;
using System.Security.Cryptography;

namespace VirtFsService.Licensing;

public static class LicenseManager
{
    /// <summary>
    /// The licence a .lic file's text holds, once its signature is verified; refuses every one here.
    /// </summary>
    public static ILicense ConvertLicenseCode(string licenseText)
    {
        if (string.IsNullOrWhiteSpace(licenseText))
        {
            throw new InvalidDataException("The licence file is empty.");
        }

        throw new CryptographicException(
            "The licence can't be verified: this build holds no licence signing key, so it accepts no licence.");
    }
}

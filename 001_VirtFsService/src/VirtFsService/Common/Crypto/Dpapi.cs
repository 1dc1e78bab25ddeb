using System.Security.Cryptography;

namespace VirtFsService.Common.Crypto
{
    /// <summary>
    /// The DPAPI unwraps behind the DPLS1 (current user) and DPGS1 (machine-wide) secret schemes.
    /// DPAPI is Windows-only.
    /// </summary>
    internal static class Dpapi
    {
        public static byte[] UnprotectCurrentUser(byte[] data) =>
            ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

        public static byte[] UnprotectSecret(byte[] data) =>
            ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
    }
}

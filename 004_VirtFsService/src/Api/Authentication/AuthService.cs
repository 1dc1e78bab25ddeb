// The service's sign-in check. A client proves it knows the service's secret key by sending its own
// process id encrypted with it: AES-256-CBC with PKCS#7 padding, the key being the 32 bytes that the
// file VirtFsService.key beside the program holds in Base64 (the service writes a random one there at
// start when the file is missing); EncryptedPid is the Base64 of a random 16-byte IV followed by the
// cipher text of the pid's decimal digits. The tokens' signing key is random for each run.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace VirtFsService.Api.Authentication
{
    public class AuthService
    {
        private static readonly object KeyLock = new object();

        /// <summary>The key the login tokens are signed with.</summary>
        public static string TokenSigningKey { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        public static string SecretKeyFile => Path.Combine(AppContext.BaseDirectory, "VirtFsService.key");

        /// <summary>The secret key (Base64 of 32 bytes) from its file, written first when missing.</summary>
        public static string GetSecretKey()
        {
            lock (KeyLock)
            {
                if (!File.Exists(SecretKeyFile))
                {
                    File.WriteAllText(SecretKeyFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                }

                return File.ReadAllText(SecretKeyFile).Trim();
            }
        }

        /// <summary>
        /// The id the encrypted pid holds when it decrypts with the secret key and names a running
        /// process; refused otherwise.
        /// </summary>
        public Task<int> CredentialsAreValid(string encryptedPid, string secretKey)
        {
            try
            {
                var data = Convert.FromBase64String(encryptedPid);
                using var aes = Aes.Create();
                aes.Key = Convert.FromBase64String(secretKey);
                var plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
                var pid = int.Parse(Encoding.UTF8.GetString(plain), NumberStyles.None, CultureInfo.InvariantCulture);
                using (Process.GetProcessById(pid))
                {
                    return Task.FromResult(pid);
                }
            }
            catch (Exception)
            {
                throw new UnauthorizedAccessException("Invalid credentials.");
            }
        }
    }
}

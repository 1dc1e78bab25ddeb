// Stand-in for the service's sign-in check (no file of this version holds it, nor the way a client
// encrypts its process id): it refuses every login, so /api/login hands out no token. The keys are
// random for each run of the service.
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace VirtFsService.Api.Authentication
{
    public class AuthService
    {
        private static readonly string SecretKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        /// <summary>The key the login tokens are signed with.</summary>
        public static string TokenSigningKey { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        public static string GetSecretKey()
        {
            return SecretKey;
        }

        /// <summary>The id of the process whose encrypted id this is; refuses every one.</summary>
        public Task<int> CredentialsAreValid(string encryptedPid, string secretKey)
        {
            throw new UnauthorizedAccessException("Invalid credentials.");
        }
    }
}

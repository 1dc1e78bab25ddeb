using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VirtFsService.Common.Crypto
{
    /// <summary>
    /// One prefixed secret encoding — DPLS1 or DPGS1. Each scheme pairs its format prefix with
    /// the DPAPI unwrap for the body that follows it.
    /// </summary>
    internal sealed class SecretScheme
    {
        /// <summary>
        /// This prefix has no scheme defined here and is not part of RingWrappers, so Find never
        /// matches it from that list.
        /// </summary>
        public const string Pcek1Prefix = "PCEK1:";
        public const string Dpls1Prefix = "DPLS1:";
        public const string Dpgs1Prefix = "DPGS1:";

        /// <summary>
        /// Receives the value name and the body with the prefix already stripped.
        /// </summary>
        private readonly Func<string, string, string> _decryptBody;

        public SecretScheme(string prefix, Func<string, string, string> decryptBody)
        {
            Prefix = prefix;
            _decryptBody = decryptBody;
        }

        public string Prefix { get; }

        /// <summary>The bare encoding name for log lines and error messages — no colon.</summary>
        public string Name => Prefix.TrimEnd(':');

        /// <summary>Unwraps a value already known to carry this scheme's prefix.</summary>
        public string Decrypt(string valueName, string text) => _decryptBody(valueName, text.Substring(Prefix.Length));

        /// <summary>The scheme whose prefix the text carries, or null for a plain value.</summary>
        public static SecretScheme Find(IEnumerable<SecretScheme> schemes, string text) =>
            schemes.FirstOrDefault(s => text.StartsWith(s.Prefix, StringComparison.Ordinal));

        /// <summary>
        /// A base64 decode whose error names the format. Input must be the body without its prefix.
        /// </summary>
        public static byte[] FromBase64(string prefix, string body)
        {
            try
            {
                return Convert.FromBase64String(body);
            }
            catch (FormatException)
            {
                // Reports only the length, never the body itself, so secret material stays out of
                // messages and logs.
                throw new FormatException($"{prefix} value is not valid base64 ({body.Length} chars).");
            }
        }

        // Zeroes the plaintext bytes on every exit.
        private static string TakeUtf8(byte[] plain)
        {
            try
            {
                return Encoding.UTF8.GetString(plain);
            }
            finally
            {
                // Runs after the string is built, so the decoded bytes never outlive this call
                // even when decoding throws.
                Array.Clear(plain, 0, plain.Length);
            }
        }

        // Current-user DPAPI wrapper.
        public static readonly SecretScheme Dpls1 = new SecretScheme(Dpls1Prefix, (valueName, body) =>
            TakeUtf8(Dpapi.UnprotectCurrentUser(FromBase64(Dpls1Prefix, body))));

        // DPAPI secret wrapper.
        public static readonly SecretScheme Dpgs1 = new SecretScheme(Dpgs1Prefix, (valueName, body) =>
            TakeUtf8(Dpapi.UnprotectSecret(FromBase64(Dpgs1Prefix, body))));

        /// <summary>
        /// Order matters to Find when prefixes overlap; DPLS1 is tried before DPGS1.
        /// </summary>
        public static readonly IReadOnlyList<SecretScheme> RingWrappers = new[] { Dpls1, Dpgs1 };
    }
}

/*
 * Wraps AesCrypto with a key derived from an optional text key, and falls back to built-in key and
 * IV values when none is given. Encrypt and Decrypt called with the same key string and IV
 * therefore round-trip.
 */
using System.Text;

namespace garretec.system.security.cryptography;

/// <summary>
/// garretec fingerprint encryption
/// </summary>
public static class FpCrypto
{
	private static readonly byte[] NothingToSeeHereKey =
	[
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
	];

	private static readonly byte[] NothingToSeeHereIv =
	[
		0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
	];


	public static string? Encrypt(string? plainText, string? key = null, byte[]? iv = null)
	{
		byte[]? k = MakeKey(key) ?? NothingToSeeHereKey;
		iv ??= NothingToSeeHereIv;

		return AesCrypto.Encrypt(plainText, k, iv);
	}

	public static string? Decrypt(string? cipherText, string? key = null, byte[]? iv = null)
	{
		byte[]? k = MakeKey(key) ?? NothingToSeeHereKey;
		iv ??= NothingToSeeHereIv;

		return AesCrypto.Decrypt(cipherText, k, iv);
	}

	/// <summary>
	/// Turns a text key into 32 bytes by padding it with 'a' or cutting it to 16 characters, then
	/// encoding it as UTF-16 at two bytes each. For example, "secret" becomes "secretaaaaaaaaaa", a
	/// 32-byte AES-256 key. Null or empty input returns null, so callers use the fallback key.
	/// </summary>
	internal static byte[]? MakeKey(string? key)
	{
		// if less than 16 characters then pad
		// if more than 16 characters then truncate

		if (string.IsNullOrEmpty(key))
		{
			return null;
		}

		if (key.Length < 16)
		{
			key = key.PadRight(16, 'a');
		}

		if (key.Length > 16)
		{
			key = key[..16];
		}

		byte[] keyBytes = Encoding.Unicode.GetBytes(key);

		return keyBytes;
	}
}

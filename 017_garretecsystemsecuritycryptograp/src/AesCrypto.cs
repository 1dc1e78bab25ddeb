/*
 * Encrypts strings with AES under a caller-supplied key and IV and decrypts them back, as raw
 * bytes or as Base64 text. The Base64 overloads only wrap the byte overloads. Both directions map
 * null to null and empty to empty, so a round trip keeps those values. Text passes through a
 * StreamWriter or StreamReader over a CryptoStream, so the plaintext bytes use the reader's and
 * writer's default encoding, UTF-8.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace garretec.system.security.cryptography;

public static class AesCrypto
{
	public static string? Encrypt(string? plainText, byte[] key, byte[] iv)
	{
		byte[]? encrypted = EncryptToBytes(plainText, key, iv);

		// An empty plaintext gives an empty array, which becomes the empty string here.
		return encrypted == null ? null : Convert.ToBase64String(encrypted);
	}

	public static byte[]? EncryptToBytes(string? plainText, byte[] key, byte[] iv)
	{
		byte[]? encrypted;

		if (plainText == null)
		{
			return null;
		}

		if (string.IsNullOrEmpty(plainText))
		{
			return [];
		}

		if ((key == null) || (key.Length == 0))
		{
			throw new ArgumentNullException(nameof(key));
		}

		if ((iv == null) || (iv.Length == 0))
		{
			throw new ArgumentNullException(nameof(iv));
		}

		// Setting Key throws if its length is not a valid AES key size. The provider's defaults
		// give CBC mode with PKCS7 padding.
		using (AesCryptoServiceProvider aesAlg = new())
		{
			aesAlg.Key = key;
			aesAlg.IV = iv;

			ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

			using (MemoryStream msEncrypt = new())
			{
				using (CryptoStream csEncrypt = new(msEncrypt, encryptor, CryptoStreamMode.Write))
				using (StreamWriter swEncrypt = new(csEncrypt))
				{
					swEncrypt.Write(plainText);
				}

				// This read comes only after the writer and the CryptoStream are disposed, because
				// disposing flushes the final padded block; reading any earlier would drop it.
				encrypted = msEncrypt.ToArray();
			}
		}

		return encrypted;
	}

	public static string? Decrypt(string? cipherText, byte[] key, byte[] iv)
	{
		if (cipherText == null)
		{
			return null;
		}

		return Decrypt(Convert.FromBase64String(cipherText), key, iv);
	}

	public static string? Decrypt(byte[]? cipherText, byte[] key, byte[] iv)
	{
		if (cipherText == null)
		{
			return null;
		}

		if (cipherText.Length == 0)
		{
			return "";
		}

		if ((key == null) || (key.Length == 0))
		{
			throw new ArgumentNullException(nameof(key));
		}

		if ((iv == null) || (iv.Length == 0))
		{
			throw new ArgumentNullException(nameof(iv));
		}

		// Create an Aes object with the specified key and IV.
		using (AesCryptoServiceProvider aesAlg = new())
		{
			aesAlg.Key = key;
			aesAlg.IV = iv;

			// Create a decrytor to perform the stream transform.
			ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

			// Create the streams used for decryption.
			using (MemoryStream msDecrypt = new(cipherText))
			using (CryptoStream csDecrypt = new(msDecrypt, decryptor, CryptoStreamMode.Read))
			using (StreamReader srDecrypt = new(csDecrypt))
			{
				return srDecrypt.ReadToEnd();
			}
		}
	}
}

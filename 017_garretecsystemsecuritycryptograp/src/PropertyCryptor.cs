/*
 * Encrypts or decrypts, in place, the public string and SecureString properties marked with
 * CryptedAttribute. It walks an object, the items of a list and nested reference-type properties
 * recursively. The CryptoType overloads pick a string transform (user-scoped data protection or
 * FpCrypto AES) and pass it to the delegate overloads, which hand each object to
 * EncryptFieldsOfObject or DecryptFieldsOfObject. Optional markers go outside the ciphertext and
 * inside the plaintext. The outer marker lets encryption skip values that are already encrypted
 * and lets decryption pass plain values through; the inner marker confirms that decryption used
 * the right key and algorithm.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;

namespace garretec.system.security.cryptography;

public static class PropertyCryptor
{
	/// <summary>
	/// Prepended to stored ciphertext. Encryption skips values that start with it; decryption
	/// strips it and then decrypts.
	/// </summary>
	internal const string EncryptedPrefix = "537F6AA867FB405989836E5ED2D2BEE3";
	/// <summary>
	/// Prepended to plaintext before encrypting, so its absence after decryption shows that the
	/// wrong key or algorithm was used.
	/// </summary>
	internal const string DecryptedPrefix = "0133171FD39141CDA79E73512E057977";

	/// <summary>
	/// encrypt the CryptedAttribute properties
	/// </summary>
	/// <param name="obj">the object or IList</param>
	public static object? Encrypt(
		object? obj,
		CryptoType? cryptoType,
		string? key,
		bool useEncryptPrefix,
		bool useDecryptPrefix)
	{
		// A null type returns the object untouched, so GetEncryptFunc's null branch is not reached
		// from these overloads.
		if (!cryptoType.HasValue)
		{
			return obj;
		}

		return Encrypt(obj, GetEncryptFunc(cryptoType, key), useEncryptPrefix, useDecryptPrefix);
	}

	/// <summary>
	/// decrypt the CryptedAttribute properties
	/// </summary>
	public static object? Decrypt(
		object? obj,
		CryptoType? cryptoType,
		string? key,
		bool useEncryptPrefix,
		bool useDecryptPrefix)
	{
		if (!cryptoType.HasValue)
		{
			return obj;
		}

		return Decrypt(obj, GetDecryptFunc(cryptoType, key), useEncryptPrefix, useDecryptPrefix);
	}

	/// <summary>
	/// encrypts the object or IList of objects that has CryptedAttribute properties
	/// </summary>
	public static object? Encrypt(
		object? obj,
		Func<string?, string?> encryptor,
		bool useEncryptPrefix = true,
		bool useDecryptPrefix = true)
	{
		// Each non-null item of a top-level list is handled as its own object. The same instance
		// is returned after it is changed in place.
		if (obj is IList list)
		{
			foreach (object? o in list)
			{
				if (o != null)
				{
					EncryptFieldsOfObject(o, encryptor, useEncryptPrefix, useDecryptPrefix);
				}
			}
		}
		else
		{
			EncryptFieldsOfObject(obj, encryptor, useEncryptPrefix, useDecryptPrefix);
		}

		return obj;
	}

	/// <summary>
	/// decrypts the object or IList of objects that has CryptedAttribute properties
	/// </summary>
	public static object? Decrypt(
		object? obj,
		Func<string?, string?> decryptor,
		bool useEncryptPrefix = true,
		bool useDecryptPrefix = true)
	{
		if (obj is IList list)
		{
			foreach (object? o in list)
			{
				if (o != null)
				{
					DecryptFieldsOfObject(o, decryptor, useEncryptPrefix, useDecryptPrefix);
				}
			}
		}
		else
		{
			DecryptFieldsOfObject(obj, decryptor, useEncryptPrefix, useDecryptPrefix);
		}

		return obj;
	}

	/// <summary>
	/// encrypts the CryptedAttribute properties for the current user, with both prefixes
	/// </summary>
	public static object? Encrypt(this object? obj) => Encrypt(obj, CryptoType.CurrentUser, null, true, true);

	/// <summary>
	/// decrypts what Encrypt(obj) wrote
	/// </summary>
	public static object? Decrypt(this object? obj) => Decrypt(obj, CryptoType.CurrentUser, null, true, true);

	/// <summary>
	/// Maps a type to a string transform. For Aes, the key is captured in the closure so every
	/// property uses it. The aliases in CryptoType equal DpApi or Aes and land on those arms.
	/// </summary>
	internal static Func<string?, string?> GetEncryptFunc(CryptoType? cryptoType, string? key)
	{
		return cryptoType switch
		{
			CryptoType.DpApi => Protector.Protect,
			CryptoType.Aes => s => FpCrypto.Encrypt(s, key),
			null =>  s => s,                       // do nothing, no encryption
			_ => throw new ArgumentException($"unexpected cryptoType '{cryptoType}'"),
		};
	}

	internal static Func<string?, string?> GetDecryptFunc(CryptoType? cryptoType, string? key)
	{
		return cryptoType switch
		{
			CryptoType.DpApi => Protector.Unprotect,
			CryptoType.Aes => s => FpCrypto.Decrypt(s, key),
			null => s => s,                        // do nothing, no decryption
			_ => throw new ArgumentException($"unexpected cryptoType '{cryptoType}'"),
		};
	}

	/// <summary>
	/// Recurses into each non-string item of a list property, and into every other reference-type
	/// property except string and SecureString. The remaining values change only if the property
	/// carries CryptedAttribute, and then only string and SecureString values; other marked value
	/// types are left alone.
	/// </summary>
	internal static void EncryptFieldsOfObject(
		object? obj,
		Func<string?, string?> encryptor,
		bool useEncryptPrefix,
		bool useDecryptPrefix)
	{
		if (obj == null)
		{
			return;
		}

		PropertyInfo[] fieldInfos = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

		foreach (PropertyInfo info in fieldInfos)
		{
			object? value = info.GetValue(obj);

			if (value == null)
			{
				continue;
			}

			if (value is IList list)
			{
				foreach (object item in list)
				{
					if (item is string)
					{
						continue;
					}

					EncryptFieldsOfObject(item, encryptor, useEncryptPrefix, useDecryptPrefix);
				}
			}
			else if (!info.PropertyType.IsValueType && (info.PropertyType != typeof(SecureString)) && (info.PropertyType != typeof(string)))
			{
				EncryptFieldsOfObject(value, encryptor, useEncryptPrefix, useDecryptPrefix);
			}
			else
			{

				if ((value != null) && (info.GetCustomAttributes(typeof(CryptedAttribute)).FirstOrDefault() != null))
				{
					if (value is SecureString str)                 // SecureString only supported on Windows :( a pity
					{
						string? v = SecureStringUtil.ToString(str);

						// Values that already start with the encrypted marker are skipped, so
						// running encryption twice does not encrypt twice. With both markers on,
						// "pw" becomes EncryptedPrefix + encrypt(DecryptedPrefix + "pw").
						if (v?.StartsWith(EncryptedPrefix) != true)
						{
							if (useDecryptPrefix)
							{
								v = DecryptedPrefix + v;
							}

							string? s = encryptor.Invoke(v);

							if (useEncryptPrefix)
							{
								s = EncryptedPrefix + s;
							}

							SecureString secureString = SecureStringUtil.ToSecureString(s);

							info.SetValue(obj, secureString);
						}
					}
					else
					{
						// Same steps as the SecureString branch, applied to a plain string.
						if (value is string v && (!v.StartsWith(EncryptedPrefix)))
						{
							if (useDecryptPrefix)
							{
								v = DecryptedPrefix + v;
							}

							string? s = encryptor.Invoke(v);

							if (useEncryptPrefix)
							{
								s = EncryptedPrefix + s;
							}

							info.SetValue(obj, s);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Follows the same walk as EncryptFieldsOfObject. Marked values that are null or empty are
	/// left as they are.
	/// </summary>
	internal static void DecryptFieldsOfObject(object? obj, Func<string?, string?> decryptor, bool useEncryptPrefix, bool useDecryptPrefix)
	{
		if (obj == null)
		{
			return;
		}

		PropertyInfo[] fieldInfos = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

		foreach (PropertyInfo info in fieldInfos)
		{
			object? value = info.GetValue(obj);

			if (value == null)
			{
				continue;
			}

			if (value is IList list)
			{
				foreach (object item in list)
				{
					if (item is string)
					{
						continue;
					}

					DecryptFieldsOfObject(item, decryptor, useEncryptPrefix, useDecryptPrefix);
				}
			}
			else if (!info.PropertyType.IsValueType && (info.PropertyType != typeof(SecureString)) && (info.PropertyType != typeof(string)))
			{
				DecryptFieldsOfObject(value, decryptor, useEncryptPrefix, useDecryptPrefix);
			}
			else
			{
				if ((value != null) && (info.GetCustomAttributes(typeof(CryptedAttribute)).FirstOrDefault() != null))
				{
					string? v = null;

					if (value is SecureString str)
					{
						v = SecureStringUtil.ToString(str);
					}
					else
					{
						if (value is string s2)
						{
							v = s2;
						}
					}

					if (!string.IsNullOrEmpty(v))
					{
						string? s;

						// With the outer marker on, only values that start with it are decrypted,
						// and unmarked values are kept as plaintext. This lets data that mixes
						// encrypted and not-yet-encrypted values load.
						if (useEncryptPrefix)
						{
							if (v.StartsWith(EncryptedPrefix))
							{
								v = v[EncryptedPrefix.Length..];

								try
								{
									s = decryptor.Invoke(v);
								}
								catch (CryptographicException cex)
								{
									// Rethrown so the message names the failing property, with the
									// original kept as the inner exception.
									throw new CryptographicException($"Field '{info.Name}' did not decrypt correctly.  Message was '{cex.GetType().Name}' '{cex.Message}'", cex);
								}

								if ((useDecryptPrefix) && (s != null))
								{
									// A decryption that succeeds but lacks the inner marker means
									// a wrong key, algorithm or machine. This check runs only when
									// the result is non-null.
									if (!s.StartsWith(DecryptedPrefix))
									{
										throw new LwCryptographicException("Field '" + info.Name +
											"' did not decrypt correctly.  Are you using DpApi encryption on the same file from multiple machines?  Did you try to decrypt something with the wrong algo or key?");
									}

									s = s[DecryptedPrefix.Length..];
								}
							}
							else
							{
								s = v;
							}
						}
						else
						{
							// Without the outer marker, every value is decrypted, and the inner
							// marker is neither checked nor stripped.
							s = decryptor.Invoke(v);
						}

						// Writes the result back in the property's own form, building a new
						// SecureString when needed.
						if (value is SecureString)
						{
							SecureString ss = SecureStringUtil.ToSecureString(s);

							info.SetValue(obj, ss);
						}
						else if (value is string)
						{
							info.SetValue(obj, s);
						}
					}

				}
			}
		}
	}
}

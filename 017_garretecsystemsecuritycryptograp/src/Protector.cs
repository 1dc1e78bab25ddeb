using System;
using System.Security.Cryptography;
using System.Text;

namespace garretec.system.security.cryptography;

/// <summary>
/// Provides protect/unprotect methods for string
/// </summary>
public static class Protector
{
	/// <summary>
	/// Entropy must match on both sides: data protected with OptionalEntropy2 is readable only
	/// through Unprotect2.
	/// </summary>
	private static readonly byte[] OptionalEntropy = [0x00, 0x00, 0x00, 0x00, 0x00];

	// if we need to have different encrypted versions then use this
	//
	private static readonly byte[] OptionalEntropy2 = [0x01, 0x01, 0x01, 0x01, 0x01];

	/// <summary>
	/// Protects the specified string so only the current user or local machine can read it
	/// </summary>
	/// <param name="userData">The string to protect</param>
	/// <returns>a base64 encodeded string.  May contain special chars.</returns>
	public static string? Protect(string? userData)
	{
		// UTF-16 is used here, and Unprotect must decode with the same encoding.
		return Protect(userData, Encoding.Unicode, OptionalEntropy, DataProtectionScope.CurrentUser);
	}

	/// <summary>
	/// use a different entropy than Protect()
	/// </summary>
	public static string? Protect2(string? userData)
	{
		return Protect(userData, Encoding.Unicode, OptionalEntropy2, DataProtectionScope.CurrentUser);
	}

	/// <summary>
	/// Encrypts a piece of string anyone on machine can decrypt it
	/// </summary>
	public static string? Protect3(string? userData)
	{
		// LocalMachine scope lets any account on this machine unprotect the result.
		return Protect(userData, Encoding.Unicode, OptionalEntropy, DataProtectionScope.LocalMachine);
	}

	/// <summary>
	/// Protects the userdata with custom entropy and encoding.  Returns results as base46 string
	/// </summary>
	public static string? Protect(string? userData, Encoding encoding, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		if (userData == null)
		{
			return null;
		}

		byte[] encodedData = encoding.GetBytes(userData);
		// ProtectedData works only on Windows and throws PlatformNotSupportedException elsewhere.
		byte[] protectedData = ProtectedData.Protect(encodedData, optionalEntropy, scope);

		return Convert.ToBase64String(protectedData);
	}

	/// <summary>
	/// Unprotects the string that was previously encrypted with CurrentUserLocalMachine.  Expects result to be base64 encoded
	/// result of Protect
	/// </summary>
	public static string? Unprotect(string? encryptedData)
	{
		// Scope and entropy must equal those used to protect, or ProtectedData throws
		// CryptographicException.
		return Unprotect(encryptedData, Encoding.Unicode, OptionalEntropy, DataProtectionScope.CurrentUser);
	}

	/// <summary>
	/// Unprotects string using alternative entropy
	/// </summary>
	public static string? Unprotect2(string? encryptedData)
	{
		return Unprotect(encryptedData, Encoding.Unicode, OptionalEntropy2, DataProtectionScope.CurrentUser);
	}

	/// <summary>
	/// unprotects for local machine
	/// </summary>
	public static string? Unprotect3(string? encryptedData)
	{
		return Unprotect(encryptedData, Encoding.Unicode, OptionalEntropy, DataProtectionScope.LocalMachine);
	}

	/// <summary>
	/// unprotects using custom encoding/entropy
	/// </summary>
	public static string? Unprotect(string? encryptedData, Encoding encoding, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		if (encryptedData == null)
		{
			return null;
		}

		// FormatException is thrown if the text is not base64.
		byte[] data = Convert.FromBase64String(encryptedData);
		byte[] unprotectedData = ProtectedData.Unprotect(data, optionalEntropy, scope);

		return encoding.GetString(unprotectedData);
	}
}

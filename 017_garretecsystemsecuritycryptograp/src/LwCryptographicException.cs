/*
 * Thrown by PropertyCryptor when a decrypted value lacks its inner marker.
 */
using System;

namespace garretec.system.security.cryptography;

public class LwCryptographicException : Exception
{
	public LwCryptographicException(string message) : base(message)
	{
	}
}

using System;

namespace garretec.system.security.cryptography;

/// <summary>
/// Marks the property as encrypted
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CryptedAttribute : Attribute
{
}

/*
 * Converts between plain strings and SecureString through NetworkCredential, whose SecurePassword
 * and Password properties do the conversion; null input gives null both ways.
 */
using System.Net;
using System.Security;

namespace garretec.system.security;

public static class SecureStringUtil
{
    public static SecureString ToSecureString(this string value)
    {
        if (value != null)
        {
            return new NetworkCredential("", value).SecurePassword;
        }
        return null;
    }

    /// <summary>
    /// Not an extension method, so callers write SecureStringUtil.ToString(secure).
    /// </summary>
    public static string ToString(SecureString value)
    {
        if (value != null)
        {
            return new NetworkCredential(string.Empty, value).Password;
        }
        return null;
    }
}

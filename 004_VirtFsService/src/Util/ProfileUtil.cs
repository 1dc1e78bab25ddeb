using System;
using System.Linq;
using System.Security.Principal;

namespace VirtFsService.Util;

/// <summary>
/// A user's profile folder and account name from the user's SID (the ProfileList registry key and
/// the account lookup: Windows-only).
/// </summary>
public static class ProfileUtil
{
    /// <summary>The ProfileImagePath of the SID's profile; null when the SID has none.</summary>
    public static string GetUserProfilePath(string sid)
    {
        return ProfileList.Get()
            .FirstOrDefault(p => p.UserSid.Equals(sid, StringComparison.OrdinalIgnoreCase))?.ProfilePath;
    }

    /// <summary>The account name (without its domain) of the SID; null when it can't be translated.</summary>
    public static string GetUserNameFromSid(string sid)
    {
        try
        {
            var account = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
            return account.Substring(account.IndexOf('\\') + 1);
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}

using garretec.system.directory_services;

namespace garretec.system.security.principal;

/// <summary>
/// The current process's rights and account lookups the installers and services make.
/// </summary>
public static class Identity
{
    /// <summary>
    /// True when the process runs elevated: an elevated administrator on Windows, root elsewhere.
    /// </summary>
    public static bool IsAdministrator() => Environment.IsPrivilegedProcess;

    /// <summary>
    /// The SID of a local (user) or domain (DOMAIN\user, user@domain) account.
    /// </summary>
    public static string GetSid(string user) => DirectoryServices.GetSid(user);
}

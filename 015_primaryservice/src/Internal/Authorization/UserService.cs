/*
 * Checks credentials against AuthUsername and AuthPassword, read from Program.AppSettings on every
 * call, so both methods see the current settings.
 */
using primary_service.Internal;

namespace primary_service.Internal.Authorization;

public class UserService : IUserService
{
    public bool ValidationRequired()
    {
        string? authUsername = Program.AppSettings?.AuthUsername;
        string? authPassword = Program.AppSettings?.AuthPassword;
        // Validation is skipped only when both values are null or empty, which includes the case
        // where Program.AppSettings is null.
        if (string.IsNullOrEmpty(authUsername) && string.IsNullOrEmpty(authPassword))
            return false;
        return true;
    }

    public bool ValidateCredentials(string? username, string? password)
    {
        string? authUsername = Program.AppSettings?.AuthUsername;
        string? authPassword = Program.AppSettings?.AuthPassword;

        if (string.IsNullOrEmpty(authUsername) && string.IsNullOrEmpty(username) &&
            string.IsNullOrEmpty(authPassword) && string.IsNullOrEmpty(password))
            return true;

        // User names match ignoring case, passwords exactly. With Admin/pw configured, admin/pw
        // passes but admin/PW fails.
        if (username?.Equals(authUsername, StringComparison.InvariantCultureIgnoreCase) == true)
            return password?.Equals(authPassword) == true;

        return false;
    }
}

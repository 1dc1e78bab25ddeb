/*
 * Checks credentials against AuthUsername and AuthPassword in Program.AppSettings, which are read
 * afresh on every call. Validation is required unless both are null or empty. Usernames match
 * ignoring case, while passwords must match exactly.
 */
using System;

namespace agent_service.Internal.Authorization
{
  public class UserService : IUserService
  {
    public bool ValidationRequired()
    {
      var authUsername = Program.AppSettings?.AuthUsername;
      var authPassword = Program.AppSettings?.AuthPassword;

      if (string.IsNullOrEmpty(authUsername) && string.IsNullOrEmpty(authPassword))
      {
        return false;
      }

      return true;
    }

    public bool ValidateCredentials(string username, string password)
    {
      var authUsername = Program.AppSettings?.AuthUsername;
      var authPassword = Program.AppSettings?.AuthPassword;

      if (string.IsNullOrEmpty(authUsername) && string.IsNullOrEmpty(username) && string.IsNullOrEmpty(authPassword) && string.IsNullOrEmpty(password))
      {
        return true;
      }

      // Example: configured "Admin"/"pw" accepts "admin"/"pw" but rejects "admin"/"PW".
      if (username?.Equals(authUsername, StringComparison.InvariantCultureIgnoreCase) == true)
      {
        return password?.Equals(authPassword) == true;
      }

      return false;
    }
  }
}

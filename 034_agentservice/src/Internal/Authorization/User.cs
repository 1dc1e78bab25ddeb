/*
 * Holds a username and password as two plain settable strings.
 */
namespace agent_service.Internal.Authorization
{
  public class User
  {
    public string Username { get; set; }
    public string Password { get; set; }
  }
}

/*
 * Contract the Basic authentication handler uses to decide whether and how to check credentials.
 */
namespace agent_service.Internal.Authorization
{
  public interface IUserService
  {
    bool ValidationRequired();
    bool ValidateCredentials(string username, string password);
  }
}

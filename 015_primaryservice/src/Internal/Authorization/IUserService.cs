/*
 * Contract the Basic handler uses to decide whether to check credentials, and to check them.
 */
using obdetia_model;

namespace primary_service.Internal.Authorization;

public interface IUserService
{
    bool ValidationRequired();
    bool ValidateCredentials(string username, string password);
}

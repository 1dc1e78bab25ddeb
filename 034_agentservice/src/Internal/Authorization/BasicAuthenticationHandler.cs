/*
 * Authenticates requests with HTTP Basic credentials checked by an IUserService. Endpoints that
 * allow anonymous access get no result. When the user service reports that no validation is
 * needed, every request succeeds as a user with an empty name. Otherwise the Authorization header
 * is parsed, its parameter is decoded from Base64 and split into username and password, and any
 * failure along the way becomes a failed result. On success the username becomes the principal's
 * Name claim.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace agent_service.Internal.Authorization
{
  public class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
  {
    private readonly IUserService _userService;

    public BasicAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ISystemClock clock,
        IUserService userService) : base(options, logger, encoder, clock)
    {
      _userService = userService;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
      var endpoint = Context.GetEndpoint();

      if (endpoint?.Metadata?.GetMetadata<IAllowAnonymous>() != null)
      {
        // Returns NoResult rather than Success, so these endpoints run without any identity set by
        // this handler.
        return Task.FromResult(AuthenticateResult.NoResult());
      }

      if (!_userService.ValidationRequired())
      {
        var claims = new[] { new Claim(ClaimTypes.Name, "") };
        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(ticket));
      }

      if(!Request.Headers.ContainsKey("Authorization"))
      {
        return Task.FromResult(AuthenticateResult.Fail("missing authorization header"));
      }

      string username;

      try
      {
        var authHeader = AuthenticationHeaderValue.Parse(Request.Headers["Authorization"]);

        if (authHeader.Parameter == null)
        {
          return Task.FromResult(AuthenticateResult.Fail("missing authorization header parameter"));
        }

	      var credentialBytes = Convert.FromBase64String(authHeader.Parameter);
        // The limit of 2 splits only at the first colon, so "user:pa:ss" gives username "user" and
        // password "pa:ss". Text with no colon leaves a single element, and reading index 1 then
        // throws into the catch below.
        string[] credentials = Encoding.UTF8.GetString(credentialBytes).Split(':', 2);
        username = credentials[0];
        var password = credentials[1];

        if (!_userService.ValidateCredentials(username, password))
        {
          return Task.FromResult(AuthenticateResult.Fail("invalid credentials"));
        }
      }
      catch
      {
        // Covers a malformed header, invalid Base64 and a missing colon alike, all with the same
        // message.
        return Task.FromResult(AuthenticateResult.Fail("invalid authorization header"));
      }

      var userClaims = new[] { new Claim(ClaimTypes.Name, username) };
      var userIdentity = new ClaimsIdentity(userClaims, Scheme.Name);
      var userPrincipal = new ClaimsPrincipal(userIdentity);
      var userTicket = new AuthenticationTicket(userPrincipal, Scheme.Name);
      return Task.FromResult(AuthenticateResult.Success(userTicket));
    }
  }
}

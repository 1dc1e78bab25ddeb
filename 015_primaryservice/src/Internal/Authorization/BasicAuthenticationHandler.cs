/*
 * Authenticates HTTP requests with Basic credentials checked through IUserService. The handler
 * first honours [AllowAnonymous], then asks the user service whether any credentials are
 * configured. If none are, every request succeeds as a principal with an empty name. Otherwise it
 * decodes the Authorization header into a user name and password, and issues a ticket named after
 * the user only when ValidateCredentials accepts them.
 */
using obdetia_model;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;

namespace primary_service.Internal.Authorization;

public class BasicAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    ISystemClock clock,
    IUserService userService) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder, clock)
{
    private readonly IUserService _userService = userService;

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        //skip authentication if endpoint has [AllowAnonymous] attribute
        var endpoint = Context.GetEndpoint();
        if (endpoint?.Metadata?.GetMetadata<IAllowAnonymous>() != null)
            return AuthenticateResult.NoResult();

        // With no credentials configured, a ticket is still issued, so authorization that needs an
        // authenticated user passes.
        if (!_userService.ValidationRequired())
        {
            var noAuthClaims = new[]
            {
                new Claim(ClaimTypes.Name, "")
            };
            var noAuthIdentity = new ClaimsIdentity(noAuthClaims, Scheme.Name);
            var noAuthPrincipal = new ClaimsPrincipal(noAuthIdentity);
            var noAuthTicket = new AuthenticationTicket(noAuthPrincipal, Scheme.Name);
            return AuthenticateResult.Success(noAuthTicket);
        }

        if (!Request.Headers.ContainsKey("Authorization"))
            return AuthenticateResult.Fail($"missing authorization header");

        string username;
        try
        {
            var authHeader = AuthenticationHeaderValue.Parse(Request.Headers["Authorization"]!);
            if (authHeader.Parameter == null)
                return AuthenticateResult.Fail($"missing authorization header parameter");

            var credentialBytes = Convert.FromBase64String(authHeader.Parameter);
            // Splitting into at most two parts lets the password contain colons: "alice:a:b" gives
            // user "alice" and password "a:b". Text without a colon yields only one part, so
            // reading credentials[1] throws and the catch reports an invalid header.
            var credentials = Encoding.UTF8.GetString(credentialBytes).Split(':', 2);
            username = credentials[0];
            var password = credentials[1];
            if (!_userService.ValidateCredentials(username, password))
                return AuthenticateResult.Fail($"invalid credentials");
        }
        catch
        {
            // Any parse failure, such as bad Base64 or a malformed header, ends here as a failed
            // authentication instead of an exception.
            return AuthenticateResult.Fail($"invalid authorization header");
        }

        var claims = new[]
        {
            new Claim(ClaimTypes.Name, username)
        };
        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);
        return AuthenticateResult.Success(ticket);
    }
}

// Stand-in for FastEndpoints.Security (not served for FastEndpoints 6.2.0): JWTBearer.CreateToken,
// the only member its callers use, writes an HMAC-SHA256 signed JWT through
// System.IdentityModel.Tokens.Jwt, with the roles as "role" claims.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace FastEndpoints.Security;

public static class JWTBearer
{
    public static string CreateToken(string signingKey, string? issuer = null, string? audience = null,
        DateTime? expireAt = null, IEnumerable<string>? roles = null, params (string claimType, string claimValue)[] claims)
    {
        var subject = new ClaimsIdentity(claims.Select(c => new Claim(c.claimType, c.claimValue)));
        subject.AddClaims((roles ?? []).Select(r => new Claim(ClaimTypes.Role, r)));
        var descriptor = new SecurityTokenDescriptor
        {
            Subject = subject,
            Issuer = issuer,
            Audience = audience,
            Expires = expireAt,
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.ASCII.GetBytes(signingKey)), SecurityAlgorithms.HmacSha256Signature)
        };
        var handler = new JwtSecurityTokenHandler();
        return handler.WriteToken(handler.CreateToken(descriptor));
    }
}

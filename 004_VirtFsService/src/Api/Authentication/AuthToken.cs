namespace VirtFsService.Api.Authentication
{
    /// <summary>The body /api/login answers with: the signed JWT.</summary>
    public class AuthToken
    {
        public AuthToken(string token)
        {
            Token = token;
        }

        public string Token { get; }
    }
}

/*
 * Issues a short-lived JWT for POST /api/login. AuthService checks the request's encrypted PID
 * against the secret key and returns the PID it stands for. That PID must belong to a running
 * process, and the process's executable path goes into the token alongside the PID. Any failure
 * along the way is reported through ThrowError with the exception's message.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FastEndpoints;
using FastEndpoints.Security;
using VirtFsService.Api.Authentication;
using VirtFsService.Api.Login.Model;
using VirtFsService.Properties;

namespace VirtFsService.Api.Login.Handlers
{
    public class UserLoginEndpoint : Endpoint<LoginRequest>
    {
        private readonly AuthService _authService = new AuthService();

        public override void Configure()
        {
            Post("/api/login");
            AllowAnonymous();
            AuthService.GetSecretKey(); // at start: writes the secret key file clients read when missing
        }

        public override async Task HandleAsync(LoginRequest req, CancellationToken ct)
        {
            try
            {
                var token = AuthService.GetSecretKey();
                // Returns the process ID that the valid credentials resolve to.
                var matchingProcessId = await _authService.CredentialsAreValid(req.EncryptedPid, token);

                // GetProcessById throws ArgumentException when no running process has this ID,
                // which lands in the catch below.
                var matchingProcess = Process.GetProcessById(matchingProcessId);//might throw
            
                // successful login attempt. Return authenticated jwt.
                var jwtToken = JWTBearer.CreateToken(
                    signingKey: AuthService.TokenSigningKey,
                    issuer: "VirtFsService",
                    audience: Settings.Default.SiteUrl,
                    expireAt: DateTime.UtcNow.AddMinutes(5),
                    roles: ["StorageAdmin"],
                    claims: new[]
                    {
                        ("pid", Convert.ToString(matchingProcessId)),
                        ("path", matchingProcess.MainModule.FileName)
                    });

                // The token is signed with AuthService.TokenSigningKey and expires five minutes
                // after it is issued.
                await SendAsync(new AuthToken(jwtToken), cancellation: ct);
            }
            catch (Exception ex)
            {
                // Ends the request with an error response, so no token is sent after any failure.
                ThrowError(ex.Message);
            }
        }
    }
}

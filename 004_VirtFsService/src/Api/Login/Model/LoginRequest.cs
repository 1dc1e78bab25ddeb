/*
 * Login request body whose encrypted PID AuthService validates.
 */
namespace VirtFsService.Api.Login.Model
{
    public class LoginRequest
    {
        public string EncryptedPid { get; set; }
    }
}

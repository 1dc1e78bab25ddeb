/*
 * Mocks login by accepting form-posted credentials and reporting success only for one fixed user
 * name and password pair.
 */
using garretec.log;
using Microsoft.AspNetCore.Mvc;
using System;

namespace pu_mock
{
    [Route("[controller]")]
    [ApiController]
    public class AuthenticateController : ControllerBase
    {
        [HttpPost]
        public ProUWebResponse<object> Post([FromForm] string username, [FromForm] string password)
        {
            Log.Debug("POST authenticate");
            Log.Debug($"   username : {username}");
            Log.Debug("   password : ***");

            // Plain string equality, so the match is case-sensitive and a missing form field
            // (null) fails.
            bool isAuthorized = username == "test" && password == "correct";

            // Failure is signalled through Type and Message inside a normal response object rather
            // than through an HTTP error status.
            ProUWebResponse<object> resp = new ProUWebResponse<object>()
            {
                Type = isAuthorized ? ProUWebResponse<object>.TypeValue.success.ToString() : ProUWebResponse<object>.TypeValue.error.ToString(),
                Tag = new object(),
                Message = isAuthorized ? "authorized" : "authorization failed, only user 'test', password 'correct' are valid for this mock"
            };

            Log.Debug(isAuthorized ? "   auth successful" : "   auth failed");

            return resp;
        }
    }
}

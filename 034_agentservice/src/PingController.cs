/*
 * A health check endpoint whose reply text differs between mock mode and normal mode.
 */
using garretec.log;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using primary_client;

namespace agent_service
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class PingController : ControllerBase
    {
        [HttpGet]
        public ActionResult<string> Get()
        {
            Log.MethodParams();

            if (!Program.Mock)
            {
                return "ping successful";
            }

            Log.Info("program is in mock mode, done.");
            return "mock ping successful";
        }
    }
}

/*
 * Returns the agent assembly's version string over HTTP, or null when the assembly carries no
 * version.
 */
using garretec.log;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace agent_service
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class VersionController : ControllerBase
    {
        [HttpGet]
        public string Get()
        {
            Log.MethodParams();

            var result = GetType().Assembly.GetName().Version?.ToString();

            return result;
        }
    }
}

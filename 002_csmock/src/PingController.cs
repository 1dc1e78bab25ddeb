/*
 * Answers GET api/ping with a fixed text reply after a debug log entry.
 */
using Microsoft.AspNetCore.Mvc;
using garretec.log;

namespace cs_mock
{
	[Route("api/[controller]")]
	[ApiController]
	public class PingController : ControllerBase
	{
		[HttpGet]
		public ActionResult<string> Get()
		{
			Log.Debug("GET api/ping");
			return "ping successful";
		}
	}
}

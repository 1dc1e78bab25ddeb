/*
 * Answers GET api/capfile with the ASCII bytes of "test" as an octet-stream file, after a debug
 * log entry.
 */
using System.Text;
using Microsoft.AspNetCore.Mvc;
using garretec.log;
using System.IO;

namespace cs_mock
{
	[Route("api/[controller]")]
	[ApiController]
	public class CapFileController : ControllerBase
	{
		// GET api/<controller>
		[HttpGet]
		public FileContentResult Get()
		{
			Log.Debug("DOWNLOAD api/capfile");

			var content = File(Encoding.ASCII.GetBytes("test"), "application/octet-stream");
			return content;
		}
	}
}

/*
 * Receives capture-mode settings by PUT, bound from the request into CaptureModeModel, and only
 * writes the three values to the debug log; nothing is stored.
 */
using Microsoft.AspNetCore.Mvc;
using garretec.log;

namespace cs_mock
{
	public class CaptureModeModel
	{
		public bool     Enabled { get; set; }
		public bool     Flush   { get; set; }

		public string RedirectPath { get; set; }
	}

	[Route("api/[controller]")]
	[ApiController]
	public class CaptureModeController : ControllerBase
	{
		[HttpPut]
		public void Put(CaptureModeModel value)
		{
			Log.Debug("PUT api/capturemode");

			Log.Debug($"   Enabled      : {value.Enabled}");
			Log.Debug($"   Flush        : {value.Flush}");
			Log.Debug($"   RedirectPath : " + value.RedirectPath);
		}
	}
}

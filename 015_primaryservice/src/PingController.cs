/*
 * Answers a GET with a fixed success string, a distinct one in mock mode, so callers can check
 * that the service responds.
 */
using garretec.log;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace primary_service;

[Authorize]
[Route("api/[controller]")]
[ApiController]
public class PingController : ControllerBase
{
  [HttpGet]
  public ActionResult<string> Get()
  {
    Log.MethodParams();
    if (Program.Mock)
    {
      Log.Info("program is in mock mode, done.");
      return "mock ping successful";
    }
    return "ping successful";
  }
}

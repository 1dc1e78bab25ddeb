using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using garretec.log;

namespace cs_mock
{
	[Route("api/[controller]")]
	[ApiController]
	public class DiskShadowsController : ControllerBase
	{
		/// <summary>
		/// Static so definitions survive across requests, since a controller instance is created
		/// per request; contents are lost on restart. Locked on every access, since concurrent
		/// requests share it.
		/// </summary>
		static List<DiskShadowSpec> diskShadowSpecs = new List<DiskShadowSpec>();
		static readonly object diskShadowSpecsLock = new object();

		// POST api/diskshadows
		[HttpPost]
		public void Post(DiskShadowSpec diskShadowSpec)
		{
			Log.Debug("POST api/diskshadows");

			Log.Debug($"   LocalPath  : " + diskShadowSpec.LocalPath);
			Log.Debug($"   RemotePath : " + diskShadowSpec.RemotePath);

			// Duplicates are kept; nothing checks for an existing LocalPath.
			lock (diskShadowSpecsLock)
				diskShadowSpecs.Add(diskShadowSpec);
		}

		// GET api/diskshadows
		[HttpGet]
		public List<DiskShadowSpec> Get()
		{
			Log.Debug("GET api/diskshadows");
			lock (diskShadowSpecsLock)
				return diskShadowSpecs.ToList();
		}

		// DELETE api/diskshadows
		[HttpDelete]
		public void Delete(DiskShadowSpec diskShadowSpec)
		{
			Log.Debug("DELETE api/diskshadows");

			Log.Debug($"   LocalPath  : " + diskShadowSpec.LocalPath);

			// Matches on LocalPath only, removing every entry with that path; an unknown path
			// leaves the list unchanged.
			lock (diskShadowSpecsLock)
				diskShadowSpecs = diskShadowSpecs.Where(x => x.LocalPath != diskShadowSpec.LocalPath).ToList();
		}
	}
}

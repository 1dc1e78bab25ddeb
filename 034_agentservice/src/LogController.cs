/*
 * An in-memory map from job id to build output text. Add replaces any earlier entry for the same
 * id, and Get returns null for an unknown id. Both hold the same lock because the package job
 * writes while requests read.
 */
using System.Collections.Generic;
using garretec.log;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using primary_client;

namespace agent_service
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class LogController : ControllerBase
    {
        private static readonly Dictionary<string, string> Data = new();

        public static void Add(string id, string log)
        {
            lock (Data)
            {
                if (Data.ContainsKey(id))
                {
                    Data.Remove(id);
                }
                Data.Add(id, log);
            }
        }

        [HttpGet("{id}")]
        public string Get(string id)
        {
            Log.MethodParams(id);

            lock (Data)
            {
                if (!Data.ContainsKey(id))
                {
                    return null;
                }

                return Data[id];
            }
        }
    }
}

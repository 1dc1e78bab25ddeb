/*
 * Holds the process-wide busy flag that package builds claim and release, and reports it over
 * HTTP; the flag can be set directly only in mock mode.
 */
using System.Text.Json.Serialization;
using garretec.log;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using primary_client;
using System;

namespace agent_service
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class StatusController : ControllerBase
    {
        /// <summary>
        /// Guards _isBusy; it is static, so every controller instance and the package job share the
        /// same lock.
        /// </summary>
        private static readonly Object Locker = new Object();
        private static bool _isBusy;

        internal static bool GetIsBusy()
        {
            Log.MethodParams();

            lock (Locker)
            {
                return _isBusy;
            }
        }

        internal static void SetIsBusy(bool isBusy)
        {
            Log.MethodParams(isBusy);

            lock (Locker)
            {
                _isBusy = isBusy;
            }
        }

        [HttpGet]
        public bool Get()
        {
            Log.MethodParams();

            return GetIsBusy();
        }

        /// <summary>
        /// Outside mock mode the request throws and the flag stays unchanged.
        /// </summary>
        [HttpPut]
        public void Put([FromBody] bool isBusy)
        {
            Log.MethodParams(isBusy);

            if (!Program.Mock)
            {
                throw new Exception("   crud ops are only allowed on status in mock mode");
            }

            SetIsBusy(isBusy);
        }
    }
}

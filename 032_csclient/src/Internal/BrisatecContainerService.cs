/*
 * Starts or stops one Windows service through ServiceController. The public Start and Stop log the
 * call and delegate to StartService or StopService. These first confirm the service is installed
 * and return early when it is already in the target state. Otherwise they request the change and
 * wait up to 60 seconds for it. A missing service is only logged as a warning. After the wait, the
 * status is read again and a warning is logged if it still differs.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using garretec.log;

namespace cs_client.Internal
{
    internal class BrisatecContainerService
    {
        /// <summary>
        /// The one service name both public methods pass down; the existence checks and log lines
        /// also read this constant directly.
        /// </summary>
        private const string ServiceName = "BrisatecContainerService";

        public static void Start()
        {
            Log.Info($"{nameof(cs_client)}.{nameof(BrisatecContainerService)}.{nameof(Start)}");
            StartService(ServiceName);
        }

        public static void Stop()
        {
            Log.Info($"{nameof(cs_client)}.{nameof(BrisatecContainerService)}.{nameof(Stop)}");
            StopService(ServiceName);
        }
        
        private static void StartService(string serviceName)
        {
            Log.Info($"{nameof(cs_client)}.{nameof(BrisatecContainerService)}.{nameof(StartService)}");
            Log.Debug($"   {nameof(serviceName)} : " + serviceName);
            // service exists?
            if (ServiceController.GetServices().All(s => s.ServiceName != ServiceName))
            {
                Log.Warn($"   service '{ServiceName}' not found");
                return;
            }
            var controller = new ServiceController(serviceName);
            // A running service is left alone, so calling Start twice is harmless.
            if (controller.Status == ServiceControllerStatus.Running)
            {
                Log.Debug($"   service '{ServiceName}' is already running");
                return;
            }
            controller.Start();
            // WaitForStatus polls the service until it reports Running or the 60 seconds pass.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            if (controller.Status != ServiceControllerStatus.Running)
            {
                Log.Warn($"   service '{ServiceName}' is not running, status is '{controller.Status}'");
            }
        }
        
        private static void StopService(string serviceName)
        {
            Log.Info($"{nameof(cs_client)}.{nameof(BrisatecContainerService)}.{nameof(StopService)}");
            Log.Debug($"   {nameof(serviceName)} : " + serviceName);
            // service exists?
            if (ServiceController.GetServices().All(s => s.ServiceName != ServiceName))
            {
                Log.Warn($"   service '{ServiceName}' not found");
                return;
            }
            var controller = new ServiceController(serviceName);
            // Mirrors the start path: a service already stopped is left alone, otherwise Stop is
            // requested and awaited for up to 60 seconds.
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                Log.Debug($"   service '{ServiceName}' is already stopped");
                return;
            }
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                Log.Warn($"   service '{ServiceName}' did not stop, status is '{controller.Status}'");
            }
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using log4net;

namespace VirtFsService.EventSource
{
    /// <summary>
    /// Used to simplify the logging of messages to the EventLog.
    /// </summary>
    public class RenvetorEventSource
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set only by Install, so it is null until Install has run.
        /// </summary>
        private static string DeploymentFolder { get; set; }

        /// <summary>
        /// Install or Uninstall RenvetorEventSource.
        /// </summary>
        /// <param name="install"></param>
        public static void Install(bool install)
        {
            // The files go under the machine-wide ProgramData folder, so registration does not
            // depend on the user profile.
            DeploymentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Renvetor\Flexapp\EventSource");

            Logger.Debug($"Creating directory: {DeploymentFolder}");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(DeploymentFolder);

            Logger.Debug("Deployment folder created for EventSource files");

            if (install)
            {
                // prompt false keeps an unattended service from blocking on Console.ReadLine.
                RegisterEventSourceWithOperatingSystem.SimulateInstall(DeploymentFolder, EventLogEventSource.LogInstance.Name, false);                
            }
            else
            {
                RegisterEventSourceWithOperatingSystem.SimulateUninstall(DeploymentFolder, false);
            }
        }

        /// <summary>
        /// Used to log data to the EventViewer.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="message"></param>
        public static void LogInfo(string request, string message)
        {
            // Every info message uses the same fixed request id, so Start and Stop pairs cannot be
            // told apart by id.
            DoLog(request, (int)Request.WINDOWSERVICE, message);
        }

        /// <summary>
        /// Used to log metric data to the EventViewer.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="message"></param>
        public static void LogMetric(string request, string message)
        {
            DoMetric(request, (int)Request.METRICWINDOWSERVICE, message);
        }        

        /// <summary>
        /// Used to log information messages to EventViewer.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="requestId"></param>
        /// <param name="message"></param>
        private static void DoLog(string request, int requestId, string message)
        {
            // The Start, message and Stop order brackets each message as one operation. The three
            // events are separate writes, so concurrent callers can interleave them.
            EventLogEventSource.LogInstance.RequestStart(requestId, request);
            EventLogEventSource.LogInstance.Log(message); 
            EventLogEventSource.LogInstance.RequestStop(requestId);
        }

        /// <summary>
        /// Used to log metric information messages to EventViewer.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="requestId"></param>
        /// <param name="message"></param>
        private static void DoMetric(string request, int requestId, string message)
        {
            EventLogEventSource.LogInstance.RequestStart(requestId, request);
            EventLogEventSource.LogInstance.Metric(message);
            EventLogEventSource.LogInstance.RequestStop(requestId);
        }
    }
}

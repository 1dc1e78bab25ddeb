/*
 * Creates and removes a Windows event log and its source. Install registers the source against the
 * log when both names are set, then caps the log size and lets old entries be overwritten.
 * Uninstall clears the log, deletes the source, and then deletes the log itself.
 */
using System.Diagnostics;

namespace VirtFsService
{
    public class EventLogInstallationHelper
    {
        private string ApplicationName;
        private string EventLogName;

        public EventLogInstallationHelper(string applicationName, string eventLogName)
        {
            EventLogName = eventLogName;
            ApplicationName = applicationName;
        }

        public void Install()
        {
            if (!string.IsNullOrEmpty(ApplicationName) && !string.IsNullOrEmpty(EventLogName))
            {
                EventLog.CreateEventSource(ApplicationName, EventLogName);
            }

            var eventLog = new EventLog(EventLogName)
            {
                MaximumKilobytes = DefinitionSet.MaximumLogSizeKilobytes
            };
            // The retention days argument only matters for OverwriteOlder, so 0 is passed with
            // OverwriteAsNeeded.
            eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
        }

        public void Uninstall()
        {
            if (!string.IsNullOrEmpty(EventLogName))
            {
                EventLog eventLog = new EventLog(EventLogName);
                eventLog.Clear();
            }

            if (!string.IsNullOrEmpty(ApplicationName))
            {
                EventLog.DeleteEventSource(ApplicationName);
            }

            if (!string.IsNullOrEmpty(EventLogName))
            {
                EventLog.Delete(EventLogName);
            }
        }
    }
}

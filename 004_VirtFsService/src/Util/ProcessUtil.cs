using System;
using System.Diagnostics;
using System.Linq;

namespace VirtFsService.Util
{
    public static partial class ProcessUtil
    {
        /// <summary>The foreground watcher the service starts in each session.</summary>
        public const string WatcherProcessName = "brisatec_process_watcher64";

        /// <summary>The session's foreground watcher, or null when none runs.</summary>
        public static Process LocateWatcherProcess(int sessionId)
        {
            return FindInSession(WatcherProcessName, sessionId);
        }

        /// <summary>Whether the session's shell (explorer) runs, so someone is logged on there.</summary>
        public static bool LocateExplorerProcess(int sessionId)
        {
            using (var explorer = FindInSession("explorer", sessionId))
            {
                return explorer != null;
            }
        }

        private static Process FindInSession(string processName, int sessionId)
        {
            Process found = null;
            foreach (var process in Process.GetProcessesByName(processName))
            {
                if (found == null && process.SessionId == sessionId)
                {
                    found = process;
                }
                else
                {
                    process.Dispose();
                }
            }
            return found;
        }
    }
}

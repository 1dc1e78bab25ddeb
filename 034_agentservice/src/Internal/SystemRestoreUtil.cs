/*
 * Wraps the system_restore library. SysRestore rolls the machine back to a named restore point and
 * restarts it, unless a switch or a missing point stops it first. GetLastStatus reports the
 * outcome of the most recent restore.
 */
using garretec.log;
using system_restore;

namespace agent_service.Internal
{
    internal static class SystemRestoreUtil
    {
        /// <summary>
        /// SystemRestoreVerifier's retry uses this description as the restore point to look for,
        /// together with the wait value below.
        /// </summary>
        internal const string SystemRestoreDescription = "Obdetia System Restore Point";
        internal const int SystemRestoreRestartWaitSec = 10;
        private static readonly bool Disabled;
        private static readonly bool Debug;

        static SystemRestoreUtil()
        {
            Debug = false;
        }

        /// <summary>
        /// Each early return only writes a log line, and the method returns void, so the caller is
        /// not told that no restore happened.
        /// </summary>
        public static void SysRestore(bool noSystemRestore, string description, int waitSec)
        {
            Log.MethodParams(noSystemRestore, description, waitSec);
            if (Debug)
            {
                Log.Debug("   Debug is true, done");
                return;
            }

            if (Disabled)
            {
                Log.Debug("   Disabled is true, done");
                return;
            }

            if (noSystemRestore)
            {
                Log.Debug("   noSystemRestore is true, done");
                return;
            }

            RestorePoint? restorePoint = SystemRestore.GetRestorePoint(description);
            if (restorePoint == null)
            {
                Log.Warn($"  could not find restore point, done");
                return;
            }

            // 1st restore restarts the machine
            // this process gets killed, and checked and restarted
            SystemRestore.Restore(description: description);

            // Runs only after Restore has returned; waitSec goes straight to the library's restart
            // call.
            SystemRestore.RestartMachine(waitSec: waitSec);
        }

        public static RestoreStatus GetLastStatus()
        {
            Log.MethodParams();
            RestoreStatus status = SystemRestore.GetLastRestoreStatus();
            return status;
        }
    }
}

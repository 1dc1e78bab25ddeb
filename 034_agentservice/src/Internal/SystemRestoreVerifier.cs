/*
 * Uses token files on disk to check whether the last Windows system restore succeeded, and sets
 * the service's busy status from the result. VerifyRestore runs the packager check and then the
 * agent-service check. Each check reads its token's creation time and text, deletes the token, and
 * asks SystemRestoreUtil for the last restore status only when a token was there. After a failed
 * restore, the packager check writes its token again and starts another restore, which is expected
 * to restart the machine. The agent-service check only logs the failure. FindEntry separately
 * looks up the newest Application event log entry from a given source.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using garretec.log;
using system_restore;

namespace agent_service.Internal
{
    public class SystemRestoreVerifier
    {
        private const string PackagerRestoreTokenFile = @"c:\windows\temp\obdetia\obdetia-packager.restore.token";
        private const string AgentServiceRestoreTokenFile = @"c:\windows\temp\obdetia\agent-service.restore.token";

        public static void VerifyRestore()
        {
            // The service reports busy while checking. Afterwards either result can keep the
            // service busy.
            StatusController.SetIsBusy(true);

            // Each check reads and deletes its own token, except the one the packager check's retry
            // writes for the check after the restart.
            var hasPackageCreateResult = SystemRestoreVerifier.VerifyPackageCreateRestore();
            var hasAgentServiceResult = SystemRestoreVerifier.VerifyAgentServiceRestore();
            // Both checks run before this line, so the second runs even when the first fails. For
            // example, packager false and agent service true gives busy true.
            var isBusy = hasPackageCreateResult || hasAgentServiceResult;
            StatusController.SetIsBusy(isBusy);
        }

        /// <summary>
        /// Returns true when the service should stay busy, false when no token exists or the
        /// restore succeeded. Any exception also returns true.
        /// </summary>
        public static bool VerifyPackageCreateRestore()
        {
            var file = PackagerRestoreTokenFile;
            // Set only after SysRestore returns. If writing the token or starting the restore
            // throws, the finally block still removes the token.
            var keepRetryToken = false;
            try
            {
                Log.MethodParams();
                SystemRestoreVerifier.GetRestoreTokenFile(file, out DateTime? creationTime, out string? content);
                // The token is removed as soon as it is read, so a later failure in this method
                // cannot leave it behind for the next start.
                SystemRestoreVerifier.DeleteRestoreTokenFile(file);
                // GetRestoreTokenFile sets both values or neither, so this branch means the token
                // file was absent.
                if (creationTime == null || content == null)
                {
                    Log.Debug("   no obdetia-packager.restore.token file found, done");
                    return false;
                }

                var status = SystemRestoreUtil.GetLastStatus();
                // Any status other than Successful is handled as a failed restore.
                if (status == RestoreStatus.Successful)
                {
                    Log.Debug($"   get last restore status is '{status}', done");
                    return false;
                }
                else
                {
                    Log.Warn($"   get last restore status is '{status}', somethings wrong!");
                }

                Log.Warn($"--------------------------------------------------------------------------");
                Log.Warn($"VerifyPackageCreateRestore FOUND THAT THE SYSTEM DID NOT RESTORE CORRECTLY");
                Log.Warn($"THE SYSTEM WILL NOW TRY TO RESTORE ONCE MORE");
                Log.Warn($"--------------------------------------------------------------------------");
                // The token is written again with its earlier text before the restore starts, so
                // the check after the restart finds it and verifies that restore.
                SystemRestoreVerifier.CreateRestoreTokenFile(PackagerRestoreTokenFile, content);
                SystemRestoreUtil.SysRestore(noSystemRestore: false, SystemRestoreUtil.SystemRestoreDescription, SystemRestoreUtil.SystemRestoreRestartWaitSec);
                keepRetryToken = true;
                Thread.Sleep(15);
                Log.Warn($"VerifyPackageCreateRestore SHOULD NEVER GET HERE BECAUSE SYSTEM SHOULD RESTART");
                // Reached only if SysRestore returns without restarting the machine, and the
                // service is then kept busy.
                return true;
            }
            catch (Exception e)
            {
                Log.Warn($"-------------------------------------------------------------------------");
                Log.Warn($"VerifyAgentServiceRestore '{e.GetType().Name}' '{e.Message}' {e.StackTrace}");
                Log.Warn($"VerifyAgentServiceRestore FOUND THAT THE SYSTEM DID NOT RESTORE CORRECTLY");
                Log.Warn($"AND IS NOW STUCK IN A BUSY STATE UNTIL MANUALLY RESTARTED / FIXED");
                Log.Warn($"-------------------------------------------------------------------------");
                return true;
            }
            finally
            {
                // The token written for the retry is kept, so that it is checked after the
                // restart.
                if (!keepRetryToken) SystemRestoreVerifier.DeleteRestoreTokenFile(file);
            }
        }

        /// <summary>
        /// Same token and status steps as the packager check, but a failure starts no further
        /// restore. It always returns true on failure, keeping the service busy.
        /// </summary>
        public static bool VerifyAgentServiceRestore()
        {
            var file = AgentServiceRestoreTokenFile;
            try
            {
                Log.MethodParams();
                // Sets busy itself, so the service reports busy even when this check is called
                // without VerifyRestore.
                StatusController.SetIsBusy(true);

                SystemRestoreVerifier.GetRestoreTokenFile(file, out DateTime? creationTime, out string? content);
                SystemRestoreVerifier.DeleteRestoreTokenFile(file);
                if (creationTime == null || content == null)
                {
                    Log.Debug("   no agent-service.restore.token file found, done");
                    return false;
                }

                var status = SystemRestoreUtil.GetLastStatus();
                if (status == RestoreStatus.Successful)
                {
                    Log.Debug($"   get last restore status is '{status}', done");
                    return false;
                }
                else
                {
                    Log.Warn($"   get last restore status is '{status}', somethings wrong!");
                }

                Log.Warn($"-------------------------------------------------------------------------");
                Log.Warn($"VerifyAgentServiceRestore FOUND THAT THE SYSTEM DID NOT RESTORE CORRECTLY");
                Log.Warn($"AND IS NOW STUCK IN A BUSY STATE UNTIL MANUALLY RESTARTED / FIXED");
                Log.Warn($"-------------------------------------------------------------------------");
                return true;
            }
            catch (Exception e)
            {
                Log.Warn($"-------------------------------------------------------------------------");
                Log.Warn($"VerifyAgentServiceRestore '{e.GetType().Name}' '{e.Message}' {e.StackTrace}");
                Log.Warn($"VerifyAgentServiceRestore FOUND THAT THE SYSTEM DID NOT RESTORE CORRECTLY");
                Log.Warn($"AND IS NOW STUCK IN A BUSY STATE UNTIL MANUALLY RESTARTED / FIXED");
                Log.Warn($"-------------------------------------------------------------------------");
                return true;
            }
            finally
            {
                // DeleteRestoreTokenFile does nothing when the file is already gone, so removing
                // the token again here is harmless.
                SystemRestoreVerifier.DeleteRestoreTokenFile(file);
            }
        }

        /// <summary>
        /// Replaces any existing token and creates the parent directory if needed, so the write
        /// does not fail on a missing folder.
        /// </summary>
        private static void CreateRestoreTokenFile(string file, string content)
        {
            Log.MethodParams(file, content);
            file = Environment.ExpandEnvironmentVariables(file);
            if (File.Exists(file)) File.Delete(file);
            var dir = Path.GetDirectoryName(file)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
            File.WriteAllText(file, content);
        }

        /// <summary>
        /// Both outputs stay null when the file does not exist. If reading the text throws, the
        /// exception reaches the caller's catch block.
        /// </summary>
        private static void GetRestoreTokenFile(string file, out DateTime? creationTime, out string? content)
        {
            Log.MethodParams(file);
            creationTime = null;
            content = null;
            file = Environment.ExpandEnvironmentVariables(file);
            if (!File.Exists(file)) return;
            var fileInfo = new FileInfo(file);
            creationTime = fileInfo.CreationTime;
            content = File.ReadAllText(file);
        }

        /// <summary>
        /// Does nothing when the file is missing, so callers may call it more than once.
        /// </summary>
        private static void DeleteRestoreTokenFile(string file)
        {
            Log.MethodParams();
            file = Environment.ExpandEnvironmentVariables(file);
            if (!File.Exists(file)) return;
            File.Delete(file);
        }

        /// <summary>
        /// Returns the newest Application log entry from source whose time is at or after
        /// greaterThanOrEqualToTime, or null if none matches.
        /// </summary>
        public static EventLogEntry? FindEntry(string source, DateTime greaterThanOrEqualToTime)
        {
            Log.MethodParams(source, greaterThanOrEqualToTime);

            var logs = EventLog.GetEventLogs();
            // First throws if no event log is named Application.
            var log = logs.First(x => x.Log == "Application");

            // The entries are copied into an array so they can be filtered and sorted with LINQ.
            var entries = new EventLogEntry[log.Entries.Count];
            log.Entries.CopyTo(
                entries,
                0);

            var entry = entries?.Where(x => x.Source == source)
                                .Where(x => x.TimeGenerated >= greaterThanOrEqualToTime)
                                .OrderByDescending(x => x.TimeGenerated)
                                .FirstOrDefault();

            return entry;
        }
    }
}

/*
 * Copies event-source manifest files from the running executable's folder into a deployment folder
 * and registers each manifest with the Windows event log by launching wevtutil elevated, or
 * unregisters them and deletes the folder. Install first runs the uninstall path without prompting
 * whenever the folder already exists, so old registrations and files are removed before new copies
 * arrive. Each wevtutil run is awaited before the next step, so the calls happen strictly in
 * sequence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;

namespace VirtFsService.EventSource
{
    /// <summary>
    /// Used to register or unregister a file with Windows Event log.
    /// </summary>
    internal static class RegisterEventSourceWithOperatingSystem
    { 
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used to install or register a file with the Windows Event log.
        /// </summary>
        /// <param name="destFolder"></param>
        /// <param name="eventSourceName"></param>
        /// <param name="prompt"></param>
        public static void SimulateInstall(string destFolder, string eventSourceName = "", bool prompt = true)
        {
            Logger.Debug($"Deploying EventSource to {destFolder}");

            // RenvetorEventSource.Install creates this folder before calling, so from that caller
            // this cleanup always runs and the folder is deleted and recreated.
            if (Directory.Exists(destFolder))
            {
                Logger.Debug("Error: detected a previous deployment.   Cleaning it up.");
                SimulateUninstall(destFolder, false);
                Logger.Debug("Done Cleaning up orphaned installation.");
            }

            Logger.Debug("Copying the EventSource manifest and compiled Manifest DLL to target directory.");
            Directory.CreateDirectory(destFolder);

            Logger.Debug($"Current process path: {Environment.ProcessPath}.");
            // Matches files whose names contain the event source name and end in .etwManifest plus
            // any three-character extension; an empty name matches every such file.
            foreach (string manifestCompileFilename in Directory.GetFiles(Path.GetDirectoryName(Environment.ProcessPath), "*" + eventSourceName + "*.etwManifest.???"))
            {
                string destFullFilename = Path.Combine(destFolder, Path.GetFileName(manifestCompileFilename));
                Logger.Debug($"xcopy \"{manifestCompileFilename}\" \"{destFullFilename}\"");
                File.Copy(manifestCompileFilename, destFullFilename, true);
            }

            Logger.Debug("Registering the manifest with the OS (Need to be elevated)");
            foreach (string filePath in Directory.GetFiles(destFolder, "*.etwManifest.man"))
            {
                // For X.etwManifest.man this yields X.etwManifest.dll, passed as both the resource
                // and the message file.
                string executableName = Path.Combine(destFolder, Path.GetFileNameWithoutExtension(filePath) + ".dll");
                string args = $"im \"{filePath}\" /rf:\"{executableName}\" /mf:\"{executableName}\"";
                // Swaps the leading im for um while keeping the same quoted arguments, so an
                // earlier registration of this manifest is removed before installing; runAs with
                // shell execute requests elevation.
                var startInfo = new ProcessStartInfo("wevtutil.exe", "um" + args.Substring(2)) { Verb = "runAs", UseShellExecute = true };
                Process p = Process.Start(startInfo);
                p.WaitForExit();

                // Due to timing issues with Event Viewer and the manifest file being deleted immediately afterwards a
                // 200 milliseconds wait is placed here.  It ensures the registration process is complete prior to returning.
                Thread.Sleep(200);

                Logger.Debug("  wevtutil " + args);
                startInfo = new ProcessStartInfo("wevtutil.exe", args) { Verb = "runAs", UseShellExecute = true };
                p = Process.Start(startInfo);
                p.WaitForExit();
            };

            Logger.Debug("Done deploying App.");
        }

        /// <summary>
        /// Used to uninstall (unregister) a file with the Windows Event log.
        /// </summary>
        /// <param name="destFolder"></param>
        public static void SimulateUninstall(string destFolder, bool prompt = true)
        {
            Logger.Debug($"Uninstalling the EventSoure demos from {destFolder}");
            Logger.Debug("This also requires elevation.");
            Logger.Debug("Please close the event viewer if you have not already done so!");

            // With prompt set, waits for Enter on the console so the user can close Event Viewer
            // first.
            if (prompt)
            {
                Logger.Debug("Press <Enter> to proceed with uninstall.");
                Console.ReadLine();
            }

            Logger.Debug("Unregistering manifests");
            // GetFiles throws if the folder is missing; the callers shown reach here only after
            // creating it or finding it present.
            foreach (string filePath in Directory.GetFiles(destFolder, "*.etwManifest.man"))
            {
                string args = $"um \"{filePath}\"";
                Logger.Debug("    wevtutil " + args);
                var startInfo = new ProcessStartInfo("wevtutil.exe", args) { Verb = "runAs", UseShellExecute = true };
                Process p = Process.Start(startInfo);
                p.WaitForExit();
            };

            Logger.Debug($"Removing {destFolder}");
            if (Directory.Exists(destFolder))
            {
                // A recursive delete removes the copied manifests and DLLs together with the
                // folder.
                Directory.Delete(destFolder, true);
            }

            Logger.Debug("Done uninstalling app.");
        }
    }
}

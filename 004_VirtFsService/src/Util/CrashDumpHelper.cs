/*
 * Registers the current process under the Windows Error Reporting LocalDumps registry key so that
 * crashes write full dumps to a configured folder. The folder comes from the CrashDumpDirectory
 * setting with environment variables expanded. If the setting is empty, nothing is written. Any
 * exception, such as lacking rights to write under HKLM, is logged and swallowed.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using VirtFsService.Properties;

namespace VirtFsService.Util
{
    public static class CrashDumpHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void EnableCrashDumps()
        {
            try
            {
                string crashDumpDirectory =
                    Environment.ExpandEnvironmentVariables(Settings.Default.CrashDumpDirectory);

                // A null setting makes ExpandEnvironmentVariables throw, and the catch below logs
                // it. An empty setting expands to empty and ends here.
                if (string.IsNullOrEmpty(crashDumpDirectory))
                {
                    Logger.Info("Crash dump directory is not set. Crash dumps will not be enabled.");
                    return;
                }

                // Determine process name
                string processName = Process.GetCurrentProcess().ProcessName + ".exe";

                // Registry key path
                string registryKeyPath =
                    @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\" + processName;

                // Create or open the registry key
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(registryKeyPath))
                {
                    // CreateSubKey opens the key if it exists, so repeated calls overwrite the
                    // same values. For a process named Foo, the key ends in LocalDumps\Foo.exe.
                    if (key != null)
                    {
                        Logger.Debug($@"Setting crash dump key: hklm\{registryKeyPath} values.");

                        // Set DumpType to Full Dump (2)
                        key.SetValue("DumpType", 2, RegistryValueKind.DWord);

                        // The dump folder is created before it is registered as DumpFolder.
                        if (!Directory.Exists(crashDumpDirectory))
                        {
                            Directory.CreateDirectory(crashDumpDirectory);
                        }

                        // Set DumpFolder to crashDumpDirectory
                        key.SetValue("DumpFolder", crashDumpDirectory, RegistryValueKind.ExpandString);

                        Logger.Debug($"Crash dumps enabled for process {processName}.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to enable crash dumps: {ex.Message}");
            }
        }
    }
}

/*
 * Saves the machine's printer configuration to a file and loads it back by running printbrm.exe as
 * a child process, and uninstalls a given list of printers one at a time. Backup and restore
 * follow the same steps. Each splits the given path into a folder and a file name, starts the tool
 * in that folder with only the quoted file name as its argument, reads its output and error text
 * to the end, logs both, waits for it to exit and judges the result. Both methods log any
 * exception and return false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using VirtFsService.Extensions;
using VirtFsService.Util.Native;
using ZetaLongPaths;

namespace VirtFsService.Util;

public static class PrinterBackupMgr
{
    public const string PrinterBackupFileName = "printers.bak";

    /// <summary>
    /// The logger is named after the declaring type found through reflection, so every entry from
    /// this class carries its name.
    /// </summary>
    private static readonly log4net.ILog Logger =
        log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    ///     Goes through each printer passed in and removes it from the available printer list.
    /// </summary>
    /// <param name="printerNames">The list of new printers that aren't in the original backup.</param>
    public static void ClearMatchingPrinters(List<string> printerNames)
    {
        Logger.Debug($"New printers were installed during capture. Uninstalling them.");
        // Each printer is tried on its own. An exception from PrinterUtil.UninstallPrinter is
        // logged and the loop moves on to the next name, and nothing is reported back to the
        // caller. An empty list logs only the opening debug line.
        foreach (var newPrinter in printerNames)
        {
            try
            {
                Logger.Debug($"Uninstalling printer: {newPrinter}.");
                PrinterUtil.UninstallPrinter(newPrinter);
                Logger.Debug($"Printer uninstalled.");
            }
            catch (Exception ex)
            {
                Logger.Error(
                    $"Failed to uninstall printer: {newPrinter}. Error: {ex.Message} You will have to uninstall it manually.");
            }
        }
    }

    /// <summary>
    ///     Backup the printers with printbrm.exe.
    /// </summary>
    /// <param name="backupFilePath">The path to the backup file.</param>
    /// <returns>True if the backup was successful, false otherwise.</returns>
    public static bool BackupPrinters(string backupFilePath)
    {
        try
        {
            Logger.Debug($"Starting printer backup to file: {backupFilePath}.");
            // Create the folder that holds the printer's backup file.
            var backupDirectory =
                Path.GetDirectoryName(backupFilePath); // Backup the printers using printbrm.exe. 
            // CreateDirectory does nothing if the folder already exists. The folder must exist
            // before the process starts because it becomes the working directory. A bare file name
            // such as "printers.bak" gives an empty folder name, so CreateDirectory throws and the
            // catch below returns false.
            Directory.CreateDirectory(backupDirectory);
            var backupFileName = Path.GetFileName(backupFilePath);
            // The tool path is built from the root of the system directory. For example,
            // "C:\Windows\System32" has the root "C:\", giving
            // "C:\Windows\System32\spool\tools\printbrm.exe".
            var filePath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\System32\spool",
                "tools", "printbrm.exe");
            // -b with only the file name makes the tool resolve the file against WorkingDirectory.
            // UseShellExecute must be false for the stream redirection to work.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = filePath,
                Arguments = $"-b -f \"{backupFileName}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = backupDirectory
            });
            // ReadToEnd blocks until the tool closes the stream and returns an empty string rather
            // than null, so output is safe to test below.
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            if (!string.IsNullOrEmpty(error))
            {
                Logger.Info($"Printer backup had an error:");
                // Each line break is followed by four spaces so that multi-line text reads as one
                // indented block in the log. Error text is logged at Info level.
                error = error.Replace(Environment.NewLine, Environment.NewLine + "    ");
                Logger.Info(error);
            }

            if (!string.IsNullOrEmpty(output))
            {
                Logger.Info($"Printer backup output:");
                output = output.Replace(Environment.NewLine, Environment.NewLine + "    ");
                Logger.Info(output);
            }

            // ExitCode can only be read after the process has exited, so this wait must come
            // before the check below.
            process.WaitForExit();

            // Success needs both exit code 0 and the absence of the phrase "The following error
            // occurred" in the output, checked with ContainsNoCase. A zero exit code that comes
            // with that phrase counts as failure.
            if (process.ExitCode == 0 && !output.ContainsNoCase("The following error occurred"))
            {
                Logger.Info($"Printer backup completed successfully.");
                return true;
            }

            Logger.Error($"Printer backup failed. Check the output for more information.");
            return false;
        }
        catch (Exception ex)
        {
            // This catches exceptions such as a failed folder creation or a tool that can't be
            // started. The exception is logged with its details, and execution falls through to
            // return false.
            Logger.Error("An error occurred during printer backup.", ex);
        }

        return false;
    }

    /// <summary>
    ///     Restore the printers from the backup file using printbrm.exe.
    /// </summary>
    /// <param name="backupFilePath">The path to the printers.bak backup file.</param>
    public static bool RestorePrinters(string backupFilePath)
    {
        try
        {
            Logger.Info($"Starting printer restore from backup file: {backupFilePath}.");

            // Restore the printers using printbrm.exe.
            var backupFileName = Path.GetFileName(backupFilePath);
            // Unlike backup, restore does not create this folder. If it is missing, Process.Start
            // fails and the method returns false.
            var backupDirectory = Path.GetDirectoryName(backupFilePath);
            var filePath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\System32\spool",
                "tools", "printbrm.exe");
            // -r restores from the named file, which is resolved against the working directory.
            // -NOACL is passed as an extra flag.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = filePath,
                Arguments = $"-r -f \"{backupFileName}\" -NOACL",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = backupDirectory
            });
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            if (!string.IsNullOrEmpty(error))
            {
                Logger.Info($"Printer restore had an error:");
                error = error.Replace(Environment.NewLine, Environment.NewLine + "    ");
                Logger.Info(error);
            }

            if (!string.IsNullOrEmpty(output))
            {
                Logger.Info($"Printer restore output:");
                output = output.Replace(Environment.NewLine, Environment.NewLine + "    ");
                Logger.Info(output);
            }

            process.WaitForExit();

            // Restore uses the same success rule as backup: exit code 0 and none of the error
            // phrase in the output.
            if (process.ExitCode == 0 && !output.ContainsNoCase("The following error occurred"))
            {
                Logger.Info($"Printer restore completed successfully.");
                return true;
            }

            Logger.Error($"Printer restore failed. Check the output for more information.");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error("An error occurred during printer restore.", ex);
        }

        return false;
    }
}

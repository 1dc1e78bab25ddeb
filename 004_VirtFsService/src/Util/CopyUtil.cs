/*
 * Recursively copies a directory tree with ZetaLongPaths types, and copies single files, creating
 * target directories as needed. LongPath walks subdirectories depth-first and one at a time,
 * creating each target subdirectory and recursing, then copies the files of the current level in
 * parallel, overwriting existing targets. Errors are logged per directory or per file and do not
 * stop the rest of the copy. Failures are not reported back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using ZetaLongPaths;
using log4net;

namespace VirtFsService.Util
{
    public static class CopyUtil
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void LongPath(ZlpDirectoryInfo source, ZlpDirectoryInfo target)
        {
            // Subdirectories are finished before the files of this level are copied.
            foreach (ZlpDirectoryInfo directory in source.GetDirectories())
            {
                try
                {
                    // The target path mirrors the source: the target's full name joined with the
                    // source subdirectory's name.
                    ZlpDirectoryInfo nextTargetSubDir =
                        new ZlpDirectoryInfo(ZlpPathHelper.Combine(target.FullName, directory.Name));
                    if (!nextTargetSubDir.Exists)
                    {
                        Logger.Debug($"Creating directory: {nextTargetSubDir.FullName}");
                        nextTargetSubDir.Create();
                    }
                    else
                    {
                        Logger.Debug($"Directory already exists: {nextTargetSubDir.FullName} performing copy of contents.");
                    }

                    // Exceptions that escape the recursive call, such as a failure to list the
                    // child, are caught below, and the rest of that subtree is skipped.
                    LongPath(directory, nextTargetSubDir);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Directory creation failed for: {directory.FullName}. Error: {ex.Message}");
                }
            }

            // Files at one level are copied concurrently, and ForEach returns only after every
            // copy has finished, so the method does not return early.
            Parallel.ForEach(source.GetFiles(), file =>
            {
                string targetFilePath = ZlpPathHelper.Combine(target.FullName, file.Name);
                // Here this is the same as target.FullName, because the file path was just built
                // from it.
                string directoryPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(targetFilePath);

                try
                {
                    Logger.Debug($"Creating directory: {directoryPath}");
                    new ZlpDirectoryInfo(directoryPath).Create();

                    Logger.Debug($"Performing copy of file: {file.FullName} to => {targetFilePath}");
                    file.CopyTo(targetFilePath, true);
                    Logger.Debug($"File copy completed.");
                }
                catch (Exception ex)
                {
                    Logger.Error($"Individual file copy of: {file.FullName} to => {targetFilePath} failed. Error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Does the same per-file work as the loop above for one source and target pair, creating
        /// the target's parent directory first. An error is logged rather than thrown, so the
        /// caller cannot tell whether the copy succeeded.
        /// </summary>
        public static void CopyFile(ZlpFileInfo source, ZlpFileInfo target)
        {
            string targetFilePath = target.FullName;
            string directoryPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(targetFilePath);

            try
            {
                Logger.Debug($"Creating directory: {directoryPath}");
                new ZlpDirectoryInfo(directoryPath).Create();

                Logger.Debug($"Performing copy of file: {source.FullName} to => {target.FullName}");
                source.CopyTo(target.FullName, true);
                Logger.Debug($"File copy completed.");
            }
            catch (Exception ex)
            {
                Logger.Error($"Individual file copy of: {source.FullName} to => {target.FullName} failed. Error: {ex.Message}");
            }
        }
    }
}

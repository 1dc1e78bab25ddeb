/*
 * Deletes an empty directory, then climbs its ancestors and removes each one left empty, stopping
 * at the first non-empty one. It returns true when it stops normally, including when the starting
 * directory has content and nothing is deleted, and false only when a delete throws, after logging
 * the error.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using ZetaLongPaths;

namespace VirtFsService.Extensions
{
    /// <summary>
    /// Contains methods to extend the functionality of a DirectoryInfo.
    /// </summary>
    public static class ZlpDirectoryInfoExtension
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool DeleteDirectoryTree(this ZlpDirectoryInfo leaf)
        {
            if (!leaf.IsEmpty)
            {
                Logger.Debug($"Directory: {leaf.FullName} is not empty. Returning.");
                return true;
            }

            try
            {
                // A non-recursive delete, so only an empty directory can be removed.
                leaf.Delete(false);
            }
            catch (Exception e)
            {
                Logger.Error($"Error deleting directory tree: {leaf.FullName}", e);
                return false;
            }

            ZlpDirectoryInfo parent = leaf.Parent;

            if (!parent.IsEmpty)
            {
                Logger.Debug($"Parent directory is not empty: {parent.FullName}. Returning.");
                return true;
            }


            // The length check stops the climb at paths of three characters or fewer, such as a
            // drive root like C:\.
            while (parent.IsEmpty && parent.FullName.Length > 3)
            {
                try
                {
                    Logger.Debug($"Deleting empty parent path: {parent.FullName}.");
                    parent.Delete(false);
                    // parent advances before the emptiness check, so each pass tests the next
                    // level up.
                    parent = parent.Parent;
                    Logger.Debug($"Parent path is now: {parent.FullName}.");

                    if (!parent.IsEmpty)
                    {
                        Logger.Debug($"Parent path is not empty: {parent.FullName} Returning.");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error($"Failed to delete empty parent path: {parent.FullName}. Error: {e}.");
                    return false;
                }
            }

            return true;
        }
    }
}

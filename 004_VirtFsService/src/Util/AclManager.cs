/*
 * For each key in the AccessControl special-folder map, this derives a path under the given
 * redirect root, creates that directory and passes both paths to
 * AccessControl.DisableInheritanceAndClone. Each folder has its own try block, so a failure is
 * logged and the loop continues with the next folder.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using VirtFsService.Model;

namespace VirtFsService.Util
{
    public static class AclManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void SetupAcls(string redirectPath)
        {
            Logger.Debug($"Setting up ACL entries for system folders for path: {redirectPath}.");
            foreach (string path in AccessControl.GetSpecialFolders().Keys)
            {
                try
                {
                    string clonedPath = VirtualFsEntry.GetRedirectPath(redirectPath, path);

                    Logger.Debug($"Cloning ACL for system folder: {path}.");

                    // The target directory is created before the ACL call that operates on it;
                    // CreateDirectory does nothing if the directory already exists.
                    Directory.CreateDirectory(clonedPath);
                    AccessControl.DisableInheritanceAndClone(path, clonedPath);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Failed to clone ACL for path: {path}. Error: {ex}");
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;

namespace VirtFsService.Util
{
    /// <summary>
    /// Folder ACLs (Windows ACLs: Windows-only).
    /// </summary>
    public static class AccessControl
    {
        /// <summary>
        /// The system's special folders by path (Environment.SpecialFolder), those this system lacks
        /// left out.
        /// </summary>
        public static Dictionary<string, Environment.SpecialFolder> GetSpecialFolders()
        {
            var folders = new Dictionary<string, Environment.SpecialFolder>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in Enum.GetValues<Environment.SpecialFolder>())
            {
                var path = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(path))
                {
                    folders.TryAdd(path, folder);
                }
            }

            return folders;
        }

        /// <summary>
        /// Gives the target folder the source folder's access rules, inherited ones kept as its own
        /// and inheritance from its parent turned off.
        /// </summary>
        public static void DisableInheritanceAndClone(string sourcePath, string targetPath)
        {
            var security = new DirectoryInfo(sourcePath).GetAccessControl(AccessControlSections.Access);
            security.SetAccessRuleProtection(true, true);
            new DirectoryInfo(targetPath).SetAccessControl(security);
        }
    }
}

/*
 * Finds Windows shortcut (.lnk) files on the current user's and all users' desktops and Start
 * Menus, reads their settings through the Shell.Application COM object, and creates new shortcuts
 * the same way. The gathering methods collect full paths from pairs of special folders, drop exact
 * duplicate paths, and can also keep just one path per file name. GatherLnkData turns those paths
 * into Lnk objects and drops files that are missing or are not links. Targets come from Windows
 * Installer for advertised shortcuts, and a missing Program Files (x86) path is swapped for an
 * existing Program Files one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Shell32;
using System.Security.AccessControl;
using VirtFsService.Model;

namespace VirtFsService.Util
{
    public static class LnkFile
    {
        public static List<Lnk> GatherLnkData(IList<string> fileNameAndPaths)
        {
            return fileNameAndPaths.Select(GetLnkData).Where(lnk => lnk != null).ToList();
        }

        /// <summary>
        /// Each half is already deduplicated, so this pass only removes paths found in both; with
        /// removeDuplicateFileNames, a desktop shortcut wins over a same-named Start Menu one
        /// because the desktop list is added first.
        /// </summary>
        public static List<string> GatherLnks(bool removeDuplicateFileNames)
        {
            var lnkList = new List<string>();
            
            lnkList.AddRange(GatherDesktopLnks(removeDuplicateFileNames));
            lnkList.AddRange(GatherStartMenuLnks(removeDuplicateFileNames));

            lnkList = lnkList.Distinct().ToList();

            if (removeDuplicateFileNames)
            {
                lnkList = LnkFile.RemoveDuplicateFileNames(lnkList);
            }

            return lnkList;
        }

        public static List<string> GatherDesktopLnks(bool removeDuplicateFileNames)
        {
            var lnkList = new List<string>();
            // The user's folder is added before the common one, so when names are deduplicated the
            // user's copy is the one kept.
            lnkList.AddRange(GatherLinksFrom(Environment.SpecialFolder.DesktopDirectory));
            lnkList.AddRange(GatherLinksFrom(Environment.SpecialFolder.CommonDesktopDirectory));

            lnkList = lnkList.Distinct().ToList();

            if (removeDuplicateFileNames)
            {
                lnkList = LnkFile.RemoveDuplicateFileNames(lnkList);
            }

            return lnkList;
        }

        public static List<string> GatherStartMenuLnks(bool removeDuplicateFileNames)
        {
            var lnkList = new List<string>();

            lnkList.AddRange(GatherLinksFrom(Environment.SpecialFolder.StartMenu));
            lnkList.AddRange(GatherLinksFrom(Environment.SpecialFolder.CommonStartMenu));

            lnkList = lnkList.Distinct().ToList();

            if (removeDuplicateFileNames)
            {
                lnkList = LnkFile.RemoveDuplicateFileNames(lnkList);
            }

            return lnkList;
        }

        /// <summary>
        /// Keeps the first path seen for each file name, using the dictionary's default
        /// case-sensitive comparer, so C:\A\App.lnk and C:\B\App.lnk reduce to C:\A\App.lnk while
        /// C:\B\app.lnk would survive as a separate entry.
        /// </summary>
        public static List<string> RemoveDuplicateFileNames(List<string> links)
        {
            var lnkDict = new Dictionary<string, string>();

            foreach (var link in links.Distinct())
            {
                var fileName = Path.GetFileName(link) ?? "";

                if (!lnkDict.ContainsKey(fileName))
                {
                    lnkDict[fileName] = link;
                }
            }

            // Output links.
            return lnkDict.Select(pair => pair.Value).ToList();

        }

        private static IEnumerable<string> GatherLinksFrom(Environment.SpecialFolder specialFolder)
        {
            // GetFolderPath gives an empty string for a folder absent on this machine, which fails
            // both existence checks below and yields no paths.
            return GetAccessibleFiles(Environment.GetFolderPath(specialFolder), "*.lnk", true);
        }

        /// <summary>
        /// Returns full paths of matching files in path and, when recurse is set, in every
        /// subfolder below it; a path naming an existing file is returned as is whatever the
        /// pattern, and a missing path gives an empty sequence.
        /// </summary>
        private static IEnumerable<string> GetAccessibleFiles(string path, string searchPattern, bool recurse)
        {
            IEnumerable<string> emptyList = new string[0];
            // If path is a file and exsts, return it in an array
            if (File.Exists(path))
            {                
                return new[] { path };
            }

            if (!Directory.Exists(path))
            {
                return emptyList;
            }

            var root = new DirectoryInfo(path);

            // Top-level files are listed eagerly outside any try, so an access failure on the
            // starting folder itself reaches the caller.
            var files = root.EnumerateFiles(searchPattern).ToArray();
            var count = files.Length;

            // This projection is lazy; it runs only when the caller enumerates the result.
            var retVal = Enumerable.Range(0, count).Select(i =>
            {
                string retval = null;
                try
                {
                    retval = files.ElementAt(i).FullName;
                }
                catch (DirectoryNotFoundException)
                {
                    //do nothing, not the end of the world if we can't get the link.
                }
                catch (UnauthorizedAccessException)
                {
                    //do nothing, not the end of the world if we can't get the link.
                }
                catch (InvalidOperationException)
                {
                    //broken links cause this
                }

                return retval;
            }).Where(i => i != null);

            if (!recurse)
            {
                return retVal;
            }

            var dirs = root.EnumerateDirectories("*").ToArray();
            var dircount = dirs.Length;


            // The recursive call sits inside the try and the lambda runs only during enumeration,
            // so an exception from listing a locked subfolder is caught here and that subtree adds
            // nothing instead of ending the whole search.
            var retVal2 = Enumerable.Range(0, dircount).SelectMany(i =>
            {
                try
                {
                    return GetAccessibleFiles(dirs.ElementAt(i).FullName, searchPattern, true);

                }
                catch (DirectoryNotFoundException)
                {
                    //do nothing, not the end of the world if we can't get the link.
                }
                catch (UnauthorizedAccessException)
                {
                    //do nothing, not the end of the world if we can't get the link.
                }
                catch (InvalidOperationException)
                {
                    //broken links cause this
                }

                return emptyList;
            });


            // Files in this folder come first, followed by the results of each subfolder in turn.
            return retVal.Concat(retVal2);

        }

        private static List<Lnk> GetLnkDatas(List<string> fileNameAndPaths)
        {
            return fileNameAndPaths.Select(GetLnkData).Where(lnk => lnk != null).ToList();
        }

        public static Lnk GetLnkData(string fileNameAndPath)
        {
            // A new late-bound Shell.Application instance is created on every call.
            dynamic shl = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            Folder folder = shl.NameSpace(Path.GetDirectoryName(fileNameAndPath));
            FolderItem folderItem = folder.ParseName(Path.GetFileName(fileNameAndPath));

            // A name that ParseName cannot find, or an item that is not a shortcut, yields null,
            // which GatherLnkData filters out.
            if (folderItem == null || !folderItem.IsLink)
            {
                return null;
            }                

            var link = (ShellLinkObject)folderItem.GetLink;

            string iconLocation;
            // The icon index is the return value, and the icon file path comes back through the
            // out parameter.
            var iconIndex = link.GetIconLocation(out iconLocation);

            // An advertised Windows Installer target takes precedence; when that lookup returns
            // null, the path stored in the link is used instead.
            string target = GetAdvertisedShortcutTarget(fileNameAndPath);
            return new Lnk
            {
                Location = fileNameAndPath,
                IconIndex = iconIndex,
                IconLocation = iconLocation,
                Arguments = link.Arguments,
                Description = link.Description,
                Hotkey = link.Hotkey,
                Target = ReplaceX86IfExists(target ?? link.Path),
                ShowCommand = link.ShowCommand,
                WorkingDirectory = ReplaceX86IfExists(link.WorkingDirectory),
            };
        }

        /// <summary>
        /// Adds an Allow rule giving Everyone full control, inherited by files and subfolders;
        /// NoPropagateInherit limits that inheritance to the directory's immediate children.
        /// </summary>
        private static void GrantAccess(string fullPath)
        {

            var dInfo = new DirectoryInfo(fullPath);

            var dSecurity = dInfo.GetAccessControl();

            dSecurity.AddAccessRule(new FileSystemAccessRule("everyone", FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));

            dInfo.SetAccessControl(dSecurity);

        }

        public static void CreateLnk(string fileNameAndPath, string targetPath, string arguments, string shortcutWorkingDir = "")
        {

            // With no working directory given, the target's folder is used, so C:\Tools\app.exe
            // gets C:\Tools.
            string workingDirectory = string.IsNullOrEmpty(shortcutWorkingDir) ? Path.GetDirectoryName(targetPath) : shortcutWorkingDir;
            // An empty file is written first so that ParseName finds an item to bind the link
            // object to; passing false truncates any existing file.
            var stream = new StreamWriter(fileNameAndPath, false);
            stream.Close();

            dynamic shl = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            Folder folder = shl.NameSpace(Path.GetDirectoryName(fileNameAndPath));
            FolderItem folderItem = folder.ParseName(Path.GetFileName(fileNameAndPath));
            var link = (IShellLinkDual2)(ShellLinkObject)folderItem.GetLink;
            link.Path = targetPath;
            link.Arguments = arguments;
            link.WorkingDirectory = workingDirectory;
            // Type.Missing passes no path, so the link is saved back to the file it was opened
            // from.
            link.Save(Type.Missing);

        }

        /// <summary>
        /// Example: if C:\Program Files (x86)\App\app.exe does not exist but C:\Program
        /// Files\App\app.exe does, the second is returned; otherwise the input comes back
        /// unchanged.
        /// </summary>
        public static string ReplaceX86IfExists(string input)
        {

            string retval = input;

            // Do a check for (x86) or for c:\Program Files (x86) for Commands seen from Cbfs.
            if (!File.Exists(retval) && !Directory.Exists(retval))
            {

                string retval2 = ReplaceFirst(retval, " (x86)\\", @"\");

                if (File.Exists(retval2) || Directory.Exists(retval2))
                {
                    retval = retval2;
                }
            }

            // Done
            return retval;
        }
        private static string ReplaceFirst(string text, string search, string replace)
        {
            // The match ignores case, and only the first occurrence is replaced.
            int pos = text.IndexOf(search, StringComparison.InvariantCultureIgnoreCase);
            if (pos < 0)
            {
                return text;
            }
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }

        /// <summary>
        /// Asks Windows Installer for the shortcut's product and feature and resolves them to an
        /// installed path; a COMException means the file is not an advertised shortcut, and null is
        /// returned.
        /// </summary>
        public static string GetAdvertisedShortcutTarget(string file)
        {
            try
            {
                dynamic installer = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));
                WindowsInstaller.Record record = installer.GetShortcutTarget(file);
                string productCode = record[1];
                string featureID = record[3];

                return installer.ComponentPath[productCode, featureID];
            }
            catch (COMException)
            {
                // Not an advertised shortcut.
                return null;
            }
        }
    }
}

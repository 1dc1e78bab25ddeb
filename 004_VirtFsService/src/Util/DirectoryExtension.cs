/*
 * Lists the direct entries of a directory through the native FindFirstFile and FindNextFile
 * wrappers, using the \\?\ prefix so long paths can be enumerated. Each entry except . and ..
 * becomes a FoundFileInfo with its name, a directory flag taken from its attributes, and a path
 * built from the directory's full name without the prefix.
 */
using System.Collections.Generic;
using System.IO;
using VirtFsService.Util.Native.Win32FindFile;

namespace VirtFsService.Util
{
    public class FoundFileInfo
    {
        public bool Directory { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
    }

    public static class DirectoryExtension
    {
        public static List<FoundFileInfo> List(this DirectoryInfo directory)
        {
            var returnList = new List<FoundFileInfo>();
            var data = new WIN32_FIND_DATA();

            // For example, C:\Data becomes \\?\C:\Data\* as the search pattern.
            var fullPath = @"\\?\" + directory.FullName;
            if (!fullPath.EndsWith(@"\*"))
            {
                fullPath = $@"{fullPath}\*";
            }

            SafeFindHandle handle = Kernel32Wrap.FindFirstFile(fullPath, ref data);
            // A missing or inaccessible directory gives an empty list, the same result as an empty
            // directory.
            if (handle.IsInvalid)
            {
                return returnList;
            }

            do
            {
                if (data.cFileName.Equals(".") || data.cFileName.Equals(".."))
                {
                    // Inside do-while, continue jumps to the while condition, so FindNextFile
                    // still advances past . and ..
                    continue;
                }

                returnList.Add(new FoundFileInfo
                {
                    Directory = (data.dwFileAttributes & FileAttributes.Directory) == FileAttributes.Directory,
                    FullPath = $"{directory.FullName}\\{data.cFileName}",
                    Name = data.cFileName
                });
            } while (Kernel32Wrap.FindNextFile(handle, ref data));

            handle.Dispose();

            return returnList;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VirtFsService.Model;

namespace VirtFsService.Util
{
    /// <summary>
    /// Directory scans as entry maps: each file and folder under a directory, keyed by its full path
    /// (case-insensitive). Folders that can't be read are passed over.
    /// </summary>
    public static class DirectoryUtil
    {
        public static Dictionary<string, VirtualFsEntry> GetFilesAndDirectories(string directory, SearchOption searchOption)
        {
            return GetFilesAndDirectories(directory, searchOption == SearchOption.AllDirectories, new List<string>());
        }

        /// <summary>
        /// Leaves out the ignored directories and everything under them.
        /// </summary>
        public static Dictionary<string, VirtualFsEntry> GetFilesAndDirectories(string directory, bool recursive, List<string> ignoredDirectories)
        {
            var ignored = (ignoredDirectories ?? new List<string>())
                .Select(d => d.TrimEnd('\\', '/')).ToList();
            var options = new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true, AttributesToSkip = 0 };
            var entries = new Dictionary<string, VirtualFsEntry>(StringComparer.OrdinalIgnoreCase);

            foreach (var info in new DirectoryInfo(directory).EnumerateFileSystemInfos("*", options))
            {
                if (ignored.Any(d => info.FullName.Equals(d, StringComparison.OrdinalIgnoreCase) ||
                                     info.FullName.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                entries[info.FullName] = new VirtualFsEntry
                {
                    Path = info.FullName,
                    Directory = info is DirectoryInfo,
                    FileSizeBytes = info is FileInfo file ? file.Length : 0,
                    CreationTime = info.CreationTime,
                    ModifiedTime = info.LastWriteTime,
                    LastAccessTime = info.LastAccessTime,
                    FileAttributes = (uint) info.Attributes
                };
            }

            return entries;
        }
    }
}

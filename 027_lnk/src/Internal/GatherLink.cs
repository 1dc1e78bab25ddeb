/*
 * Collects .lnk file paths under special folders and compares lists of them. Find searches each
 * folder recursively. FindExcept subtracts an earlier snapshot to leave only shortcuts that
 * appeared since then. PickPrimary returns the first path under the earliest-listed folder.
 * SafeGetFiles falls back to a folder-by-folder walk, so unreadable subfolders are skipped and do
 * not abort the search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace lnk.Internal;

internal static class GatherLink
{
    public static List<string> FindExcept(List<string> initialLnkFiles, List<Environment.SpecialFolder> specialFolders)
    {
        var finalLnkFiles = Find(specialFolders);
        return NetNew(initialLnkFiles, finalLnkFiles);
    }
    
    public static string? PickPrimary(List<string> lnkFiles, List<Environment.SpecialFolder> specialFolders)
    {
        foreach (var specialFolder in specialFolders)
        {
            var folder = Environment.GetFolderPath(specialFolder);
            // The prefix match ignores case. The folder order in the list decides priority. If
            // GetFolderPath returns an empty string, every path matches.
            var found = lnkFiles.FirstOrDefault(x => x.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
    
    public static List<string> Find(List<Environment.SpecialFolder> specialFolders)
    {
        var files = new List<string>();
        specialFolders.ForEach(specialFolder =>
        {
            SafeGetFiles(Environment.GetFolderPath(specialFolder), "*.lnk", files);
        });
        // Overlapping folders, for example two entries that resolve to the same path, can yield
        // one file twice, so duplicates are removed.
        files = files.Distinct().ToList();
        return files;
    }

    private static List<string>? NetNew(IReadOnlyCollection<string>? initialLnkFiles, IReadOnlyCollection<string>? finalLnkFiles)
    {
        // Returns null if either list is null. Otherwise it keeps entries of the final list that
        // are not in the initial list, in the final list's order.
        return initialLnkFiles == null || finalLnkFiles == null ? null : [.. finalLnkFiles.Except(initialLnkFiles).Distinct()];
    }

    private static void SafeGetFiles(string path, string pattern, List<string> files)
    {
        try
        {
            // This is the fast path. A single access error anywhere in the tree makes GetFiles
            // throw before anything is added, so the catch rebuilds the result piece by piece
            // without duplicates.
            files.AddRange(Directory.GetFiles(path, pattern, SearchOption.AllDirectories));
        }
        catch
        {
            try
            {
                // Only this folder's own files are taken here. Subfolders are handled by the
                // recursion below.
                foreach (var file in Directory.EnumerateFiles(path, pattern, SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        files.Add(file);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // Child folders are collected first and then each is searched again, starting with the
            // fast path, so only the unreadable branches are walked one level at a time.
            List<string> nextPaths = [];
            try
            {
                foreach (var childPath in Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        nextPaths.Add(childPath);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            
            foreach (var childPath in nextPaths)
            {
                SafeGetFiles(childPath, pattern, files);
            }
        }
    }
}

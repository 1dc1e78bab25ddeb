/*
 * Snapshots a directory tree as a case-insensitive map from path to VirtualFsEntry, filled at
 * construction through DirectoryUtil and recursive unless topLevel is set. GetNewEntries rescans
 * the same directory and keeps entries missing from the snapshot. It drops any entry whose parent
 * is also new, gives the rest a redirect TargetPath and hands them to the caller's concurrent
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NonBlocking;

namespace VirtFsService.Model;

public class FileList : Dictionary<string, VirtualFsEntry>
{
    private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    private readonly List<string> _ignoredDirectories;

    /// <summary>
    /// A key that fails to add, such as a duplicate under the case-insensitive comparer, is logged
    /// and skipped.
    /// </summary>
    public FileList(string inputDirectory, bool topLevel = false) : base(StringComparer.OrdinalIgnoreCase)
    {
        InputDirectory = inputDirectory;
        TopLevel = topLevel;
        // Starts as an empty list, so GetNewEntries passes no exclusions for instances built this
        // way.
        _ignoredDirectories = [];

        foreach (var entry in Util.DirectoryUtil.GetFilesAndDirectories(inputDirectory, topLevel ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories))
        {
            try
            {
                Add(entry.Key, entry.Value);
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to add entry with key: {entry.Key}. Error: {e}");
            }
        }
    }

    public FileList(string inputDirectory, List<string> ignoredDirectories, bool topLevel = false) : base(StringComparer.OrdinalIgnoreCase)
    {
        InputDirectory = inputDirectory;
        TopLevel = topLevel;
        _ignoredDirectories = ignoredDirectories;

        var entries = Util.DirectoryUtil.GetFilesAndDirectories(InputDirectory, !TopLevel, _ignoredDirectories);

        Logger.Info($"Got initial file list. Count: {entries.Count()}. Ignored directory count: {ignoredDirectories.Count}.");
        
        foreach (var entry in entries)
        {
            try
            {
                Add(entry.Key, entry.Value);
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to add entry with key: {entry.Key}. Error: {e}");
            }
        }
        
        Logger.Info($"There are currently: {this.Count()} files and directories in path: {inputDirectory} considering exclusions.");
    }

    public string InputDirectory { get; set; }
    public bool TopLevel { get; set; }

    public void GetNewEntries(ConcurrentDictionary<string, VirtualFsEntry> existingEntries, string lastRedirectPath)
    {
        Logger.Debug("Getting new entry list for directory: " + InputDirectory + ".");
        // The rescan uses the same recursion setting and exclusions as the constructor.
        var currentContents = Util.DirectoryUtil.GetFilesAndDirectories(InputDirectory, !TopLevel, _ignoredDirectories);
        Logger.Debug($"Entry list gotten. {currentContents.Count} current entries present.");

        // ContainsKey uses this list's case-insensitive comparer, but ToDictionary uses the
        // default ordinal comparer, so the parent lookup below is case-sensitive.
        var netNewEntries = currentContents.Where(f => !ContainsKey(f.Key)).ToDictionary(x => x.Key, x => x.Value);

        Logger.Info($"Found: {netNewEntries.Count()} net new file/dir entries in path: {InputDirectory}.");
        
        var finalNewEntries = new Dictionary<string, VirtualFsEntry>();

        foreach (var entry in netNewEntries)
        {
            // Example: if both C:\Data\New and C:\Data\New\a.txt are new and GetParentPath gives
            // C:\Data\New for the file, only the directory is passed on. An entry whose parent
            // path is null is not passed on at all.
            var parentPath = Util.RegistryPath.GetParentPath(entry.Key);

            if (parentPath != null)
            {
                // Do not add if we already accounted for the parent
                Logger.Debug($"Checking parent directory: {parentPath} presence.");
                if (netNewEntries.ContainsKey(parentPath))
                {
                    Logger.Debug($"Parent directory: {parentPath} present in collection. Not processing entry: {entry.Key}.");
                    continue;
                }
                
                // The redirect target is built under lastRedirectPath, and Unreparsed is set on
                // each forwarded entry.
                entry.Value.TargetPath = VirtualFsEntry.GetRedirectPath(lastRedirectPath, entry.Key);
                entry.Value.Unreparsed = true;
                            
                Logger.Debug($"Adding entry for path: {entry.Key}. Directory: {entry.Value.Directory}");
                            
                finalNewEntries.Add(entry.Key, entry.Value);
            }

           
        }
        
        Logger.Info($"Final file/dir entry count will be: {finalNewEntries.Count}.");
        
        foreach (var entry in finalNewEntries)
        {
            // TryAdd keeps any existing value. This snapshot is not updated either, so later calls
            // find the same entries new again and only log them.
            if (!existingEntries.TryAdd(entry.Key, entry.Value))
            {
                Logger.Info("Entry with key: " + entry.Key + " was already present in collection.");
            }
        }
        Logger.Info("New entry discovery operation complete.");
    }
}

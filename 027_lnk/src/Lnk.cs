/*
 * Public entry points for creating, reading and finding shortcuts. Each method logs its
 * parameters, expands environment variables in the paths, validates them, and hands off to the
 * Internal helpers. When no folder list is given, Find, FindExcept and PickPrimary use the user
 * and common desktop and Start menu folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using lnk.Internal;
using garretec.log;
using garretec.system.validation;

namespace lnk;

public static class Lnk
{
    public static void Create(string lnkFile,
                              string targetFile,
                              string? arguments = null,
                              string? description = null,
                              string? hotkey = null,
                              int? iconIndex = null,
                              string? iconLocation = null,
                              ProcessWindowStyle? windowStyle = null,
                              string? workingDirectory = null)
    {
        Log.MethodParams(lnkFile, targetFile, arguments, description, hotkey, iconIndex, iconLocation, windowStyle, workingDirectory);
        // Only the link and target paths are expanded here. Arguments, icon location and working
        // directory are passed as given.
        lnkFile = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(lnkFile), nameof(lnkFile));
        targetFile = Validate.IsNotNullOrEmpty(Environment.ExpandEnvironmentVariables(targetFile), nameof(targetFile));        
        // A null icon index becomes 0, and a null window style becomes Normal.
        CreateLink.Create(lnkFile,
                          targetFile,
                          arguments,
                          description,
                          hotkey,
                          iconIndex.GetValueOrDefault(),
                          iconLocation,
                          windowStyle.GetValueOrDefault(),
                          workingDirectory);
        // After saving, the method checks that the file really exists on disk and throws if it
        // does not.
        if (!File.Exists(lnkFile))
        {
            throw new FileNotFoundException($"lnkFile: '{lnkFile}' was not found");
        }
    }

    public static List<WinLink> GetAll(string lnkFiles,
                                       GetShortcutMode mode = GetShortcutMode.Wsh)
    {
        // The list is comma-separated with blanks dropped. For example, " a.lnk, ,b.lnk" becomes
        // ["a.lnk", "b.lnk"], and an empty string gives an empty list, which the overload below
        // turns into null.
        return GetAll(lnkFiles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => x.Trim()).ToList(), mode);
    }

    public static List<WinLink>? GetAll(List<string> lnkFiles,
                                        GetShortcutMode mode = GetShortcutMode.Wsh)
    {
        Log.MethodParams(lnkFiles, mode);
        // A null or empty list returns null instead of an empty list.
        if (lnkFiles == null || lnkFiles.Count == 0)
        {
            return null;
        }

        // Every path is expanded and checked before any link is read, so one missing file stops
        // the whole batch before any reading starts.
        var expandedLnkFiles = lnkFiles.Select(Environment.ExpandEnvironmentVariables).ToList();
        foreach (var expandedLnkFile in expandedLnkFiles)
        {
            Validate.FileExists(expandedLnkFile, nameof(expandedLnkFile));
        }
        return GetLink.GetAll(expandedLnkFiles, mode);
    }

    public static WinLink? Get(string lnkFile, GetShortcutMode mode = GetShortcutMode.Wsh)
    {
        Log.MethodParams(lnkFile, mode);
        lnkFile = Validate.FileExists(Environment.ExpandEnvironmentVariables(lnkFile), nameof(lnkFile));
        return GetLink.Get(lnkFile, mode);
    }

    public static List<string> Find(List<Environment.SpecialFolder>? specialFolders = null)
    {
        Log.MethodParams(specialFolders?.Select(x => x.ToString()));
        if (specialFolders == null)
        {
            specialFolders = DefaultSpecialFolders();
            // This logs again so the resolved default folder list shows up in the log.
            Log.MethodParams(specialFolders);
        }
        return GatherLink.Find(specialFolders);
    }
    
    public static List<string> FindExcept(List<string> initialLnkFiles,
                                          List<Environment.SpecialFolder>? specialFolders = null)
    {
        Log.MethodParams(initialLnkFiles, specialFolders?.Select(x => x.ToString()));
        if (specialFolders == null)
        {
            specialFolders = DefaultSpecialFolders();
            Log.MethodParams(initialLnkFiles, specialFolders);
        }
        return GatherLink.FindExcept(initialLnkFiles, specialFolders);
    }
    
    public static string? PickPrimary(List<string>? lnkFiles,
                                      List<Environment.SpecialFolder>? specialFolders = null)
    {
        Log.MethodParams(lnkFiles, specialFolders?.Select(x => x.ToString()));
        if (specialFolders == null)
        {
            specialFolders = DefaultSpecialFolders();
            Log.MethodParams(lnkFiles, specialFolders);
        }
        // The empty-list check comes after the defaults are resolved, so null or empty input
        // returns null.
        if (lnkFiles == null || lnkFiles.Count == 0)
        {
            return null;
        }
        return GatherLink.PickPrimary(lnkFiles, specialFolders);
    }

    public static List<Environment.SpecialFolder> DefaultSpecialFolders()
    {
        // The order sets PickPrimary's priority: user desktop, then common desktop, then user
        // Start menu, then common Start menu.
        return
        [
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.StartMenu,
            Environment.SpecialFolder.CommonStartMenu
        ];
    }
}

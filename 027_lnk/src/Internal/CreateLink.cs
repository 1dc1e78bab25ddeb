/*
 * Writes a Windows shortcut file through the Windows Script Host COM object. Any existing file at
 * the path is deleted, a missing parent folder is created, and the shortcut is filled in and
 * saved. Optional text fields are set only when they are non-empty.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using IWshRuntimeLibrary;
using garretec.log;

namespace lnk.Internal;

internal static class CreateLink
{
    public static void Create(string lnkFile,
                              string targetFile,
                              string? arguments = null,
                              string? description = null,
                              string? hotkey = null,
                              int iconIndex = 0,
                              string? iconLocation = null,
                              ProcessWindowStyle? windowStyle = ProcessWindowStyle.Normal,
                              string? workingDirectory = null,
                              string? relativePath = null)
    {
        // WSH's CreateShortcut opens an existing shortcut, so deleting it first stops fields left
        // unset here from keeping old values.
        if (System.IO.File.Exists(lnkFile))
        {
            System.IO.File.Delete(lnkFile);
        }
        // A bare file name gives an empty directory, and so does a null result from
        // GetDirectoryName, so no folder is created in those cases.
        var directory = System.IO.Path.GetDirectoryName(lnkFile) ?? "";
        if (directory != "" && !System.IO.Directory.Exists(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }
        var wshShell = new WshShell();
        IWshShortcut shortcut = (IWshShortcut)wshShell.CreateShortcut(lnkFile);

        shortcut.TargetPath = targetFile;

        if (!string.IsNullOrEmpty(arguments))
        {
            shortcut.Arguments = arguments;
        }

        if (!string.IsNullOrEmpty(description))
        {
            shortcut.Description = description; 
        }

        if (!string.IsNullOrEmpty(hotkey))
        {
            shortcut.Hotkey = hotkey;
        }
        
        if (!string.IsNullOrEmpty(relativePath))
        {
            shortcut.RelativePath = relativePath;
        }

        if (!string.IsNullOrEmpty(workingDirectory))
        {
            shortcut.WorkingDirectory = workingDirectory;
        }

        if (!string.IsNullOrEmpty(iconLocation))
        {
            // The shell stores the icon as "path,index". For example, "shell32.dll" with 3 becomes
            // "shell32.dll,3". The index is dropped when no location is given.
            shortcut.IconLocation = $"{iconLocation},{iconIndex}"; 
        }
        
        // The window style is always written. A null value becomes Normal, the enum's zero value,
        // which maps to 1.
        shortcut.WindowStyle = TranslateWindowStyle.ToInt(windowStyle.GetValueOrDefault());

        shortcut.Save();
    }
}

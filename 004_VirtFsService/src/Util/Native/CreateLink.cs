/*
 * Writes a Windows shortcut file through the WSH COM shortcut object, creating the parent folder
 * when needed and setting only the optional properties that were actually given.
 */
using System.Diagnostics;
using System.IO;
using IWshRuntimeLibrary;
using TranslateWindowStyle = lnk.TranslateWindowStyle;

namespace VirtFsService.Util.Native
{
    /// <summary>
    ///     Creates shortcut links
    /// </summary>
    internal static class CreateLink
    {
        public static void Create(string lnkFile, string targetFile, string arguments = null,
            string description = null, string hotkey = null, int iconIndex = 0,
            string iconLocation = null, ProcessWindowStyle? windowStyle = ProcessWindowStyle.Normal,
            string workingDirectory = null, string relativePath = null)
        {
            // Deleting an existing file first makes CreateShortcut start blank instead of loading
            // the old shortcut, so properties left unset here do not carry over.
            if (File.Exists(lnkFile)) File.Delete(lnkFile);

            var dirName = Path.GetDirectoryName(lnkFile) ?? "";
            if (!Directory.Exists(dirName)) Directory.CreateDirectory(dirName);

            var shell = new WshShell();
            var shortcut = (IWshShortcut)shell.CreateShortcut(lnkFile);
            shortcut.TargetPath = targetFile;

            if (!string.IsNullOrEmpty(arguments))
                shortcut.Arguments = arguments;
            if (!string.IsNullOrEmpty(description))
                shortcut.Description = description;
            if (!string.IsNullOrEmpty(hotkey))
                shortcut.Hotkey = hotkey;
            if (!string.IsNullOrEmpty(relativePath))
                shortcut.RelativePath = relativePath;
            if (!string.IsNullOrEmpty(workingDirectory))
                shortcut.WorkingDirectory = workingDirectory;
            // The icon index is appended to the location, so "app.exe" with index 2 becomes
            // "app.exe,2"; without a location the index is ignored.
            if (!string.IsNullOrEmpty(iconLocation))
                shortcut.IconLocation = iconLocation + "," + iconIndex;
            // A null windowStyle falls back to ProcessWindowStyle.Normal, the enum's default
            // value.
            shortcut.WindowStyle = TranslateWindowStyle.ToInt(windowStyle.GetValueOrDefault());
            shortcut.Save();
        }
    }
}

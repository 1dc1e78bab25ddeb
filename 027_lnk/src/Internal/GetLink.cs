using System.Collections.Generic;
using System.Linq;
using IWshRuntimeLibrary;

namespace lnk.Internal;

/// <summary>
/// Reads shortcuts through the Windows Script Host shortcut object, the same one CreateLink
/// writes with.
/// </summary>
internal static class GetLink
{
    public static List<WinLink> GetAll(List<string> lnkFiles, GetShortcutMode mode)
    {
        return lnkFiles.Select(lnkFile => Get(lnkFile, mode)).ToList();
    }

    public static WinLink Get(string lnkFile, GetShortcutMode mode)
    {
        var shortcut = (IWshShortcut)new WshShell().CreateShortcut(lnkFile);
        // The shortcut's icon location reads "file,index"; the index follows the last comma.
        var iconLocation = shortcut.IconLocation;
        var comma = iconLocation.LastIndexOf(',');
        var iconIndex = comma >= 0 && int.TryParse(iconLocation[(comma + 1)..], out var index) ? index : 0;
        iconLocation = comma >= 0 ? iconLocation[..comma] : iconLocation;
        if (mode == GetShortcutMode.ForceLoadIcon && string.IsNullOrEmpty(iconLocation))
        {
            iconLocation = shortcut.TargetPath;
            iconIndex = 0;
        }
        return new WinLink
        {
            File = lnkFile,
            Target = shortcut.TargetPath,
            Arguments = shortcut.Arguments,
            Description = shortcut.Description,
            HotKey = shortcut.Hotkey,
            IconIndex = iconIndex,
            IconLocation = iconLocation,
            WindowStyle = TranslateWindowStyle.ToEnum(shortcut.WindowStyle) ?? default,
            WorkingDirectory = shortcut.WorkingDirectory
        };
    }
}

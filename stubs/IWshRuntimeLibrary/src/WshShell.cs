// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary, wshom.ocx), which no
// package registry serves. Only the members the suite calls are here; shortcuts are read and
// written in managed code in the Shell Link Binary File Format (MS-SHLLINK), see ShellLinkFile.
namespace IWshRuntimeLibrary;

/// <summary>
/// Stand-in for the WScript.Shell object: hands out shortcut objects.
/// </summary>
public class WshShell
{
    /// <summary>
    /// Like WScript.Shell, an existing shortcut file is loaded; otherwise the shortcut starts
    /// empty and is written by Save.
    /// </summary>
    public object CreateShortcut(string PathLink) => new WshShortcut(PathLink);
}

/// <summary>
/// Stand-in for the shortcut object of Windows Script Host.
/// </summary>
public interface IWshShortcut
{
    string FullName { get; }
    string Arguments { get; set; }
    string Description { get; set; }
    /// <summary>Text such as "Alt+Ctrl+G"; empty when the shortcut has none.</summary>
    string Hotkey { get; set; }
    /// <summary>"file,index", e.g. "shell32.dll,3"; ",0" when the shortcut has none.</summary>
    string IconLocation { get; set; }
    string RelativePath { set; }
    string TargetPath { get; set; }
    /// <summary>Show command: 1 normal, 3 maximized, 7 minimized.</summary>
    int WindowStyle { get; set; }
    string WorkingDirectory { get; set; }
    void Load(string PathLink);
    void Save();
}

/// <summary>
/// Stand-in for the shortcut object of Windows Script Host, kept in a ShellLinkFile.
/// </summary>
public class WshShortcut : IWshShortcut
{
    private ShellLinkFile link = new();

    public WshShortcut(string pathLink)
    {
        FullName = Path.GetFullPath(pathLink);
        if (File.Exists(FullName))
        {
            Load(FullName);
        }
    }

    public string FullName { get; private set; }
    public string Arguments { get => link.Arguments ?? ""; set => link.Arguments = value; }
    public string Description { get => link.Name ?? ""; set => link.Name = value; }
    public string Hotkey { get => HotkeyText.Format(link.HotKey); set => link.HotKey = HotkeyText.Parse(value); }

    public string IconLocation
    {
        get => $"{link.IconLocation},{link.IconIndex}";
        set
        {
            // The index follows the last comma; without one the index is 0.
            var comma = value.LastIndexOf(',');
            if (comma >= 0 && int.TryParse(value[(comma + 1)..].Trim(), out var index))
            {
                link.IconLocation = value[..comma];
                link.IconIndex = index;
            }
            else
            {
                link.IconLocation = value;
                link.IconIndex = 0;
            }
        }
    }

    public string RelativePath { set => link.RelativePath = value; }
    public string TargetPath { get => link.Target ?? ""; set => link.Target = value; }
    public int WindowStyle { get => (int)link.ShowCommand; set => link.ShowCommand = (uint)value; }
    public string WorkingDirectory { get => link.WorkingDir ?? ""; set => link.WorkingDir = value; }

    public void Load(string PathLink)
    {
        FullName = Path.GetFullPath(PathLink);
        link = ShellLinkFile.Read(File.ReadAllBytes(FullName));
    }

    public void Save() => File.WriteAllBytes(FullName, link.ToBytes());
}

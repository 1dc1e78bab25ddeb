using garretec.log;
using Microsoft.Win32;

#nullable enable

namespace obdetia_installer.Internal;

/// <summary>
/// Records the install folder under HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE Software\&lt;name&gt;
/// (values installed and path), as sample-installer does.
/// </summary>
internal static class RegistryContent
{
    public static void Install(string path, string name)
    {
        Log.MethodParams(path, name);

        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("path cannot be null or empty");
        }
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("name cannot be null or empty");
        }

        foreach (var hive in new[] { "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE" })
        {
            Registry.SetValue($"{hive}\\Software\\{name}", "installed", "true", RegistryValueKind.String);
            Registry.SetValue($"{hive}\\Software\\{name}", "path", path, RegistryValueKind.String);
        }
    }

    public static void Uninstall(string name)
    {
        Log.MethodParams(name);

        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("name cannot be null or empty");
        }

        var subKey = "Software\\" + name;

        // DeleteSubKeyTree throws when the key is missing, so each hive is checked first.
        if (Registry.CurrentUser.OpenSubKey(subKey) != null)
        {
            Registry.CurrentUser.DeleteSubKeyTree(subKey);
        }
        if (Registry.LocalMachine.OpenSubKey(subKey) != null)
        {
            Registry.LocalMachine.DeleteSubKeyTree(subKey);
        }
    }

    /// <summary>
    /// The path Install recorded under HKEY_CURRENT_USER; null when the key or value is absent.
    /// </summary>
    public static string? GetPath(string name)
    {
        return Registry.GetValue("HKEY_CURRENT_USER\\Software\\" + name, "path", null)?.ToString();
    }
}

/*
 * Install writes two string values, installed="true" and path, under Software\<name> in both
 * HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE. Uninstall deletes that key tree from each hive that
 * has it. GetPath reads the stored path back, but only from HKEY_CURRENT_USER.
 */
using Microsoft.Win32;

namespace sample_installer.Internal;

internal static class RegistryContent
{
	public static void Install(
		string name
		, string path
	)
	{
		garretec.log.Log.Debug("RegistryContent.Install");
		garretec.log.Log.Debug("   name : " + name);
		garretec.log.Log.Debug("   path : " + path);

		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentException("path cannot be null or empty");
		}
		if (string.IsNullOrEmpty(name))
		{
			throw new ArgumentException("name cannot be null or empty");
		}

		//HKEY_CURRENT_USER\Software
		Registry.SetValue(
			"HKEY_CURRENT_USER\\Software\\" + name
			, "installed"
			, "true"
			, RegistryValueKind.String
		);
		Registry.SetValue(
			"HKEY_CURRENT_USER\\Software\\" + name
			, "path"
			, path
			, RegistryValueKind.String
		);

		//HKEY_LOCAL_MACHINE\Software
		Registry.SetValue(
			"HKEY_LOCAL_MACHINE\\Software\\" + name
			, "installed"
			, "true"
			, RegistryValueKind.String
		);
		Registry.SetValue(
			"HKEY_LOCAL_MACHINE\\Software\\" + name
			, "path"
			, path
			, RegistryValueKind.String
		);
	}

	public static void Uninstall(
		string name
	)
	{
		garretec.log.Log.Debug("RegistryContent.Uninstall");
		garretec.log.Log.Debug("   name : " + name);

		if (string.IsNullOrEmpty(name))
		{
			throw new ArgumentException("name cannot be null or empty");
		}

		var subKey = "Software\\" + name;

		// Checks that the key exists first, because DeleteSubKeyTree throws when the subkey is
		// missing. With the check, a second uninstall does nothing.
		if (Registry.CurrentUser.OpenSubKey(subKey) != null)
		{
			//HKEY_CURRENT_USER\Software
			Registry.CurrentUser.DeleteSubKeyTree(subKey);
		}
		if (Registry.LocalMachine.OpenSubKey(subKey) != null)
		{
			//HKEY_LOCAL_MACHINE\Software
			Registry.LocalMachine.DeleteSubKeyTree(subKey);
		}
	}

	public static string? GetPath(
		string name
	)
	{
		// Returns null when the key is missing. The null default argument makes it return null
		// when only the path value is missing, too.
		var path = Registry.GetValue(
			"HKEY_CURRENT_USER\\Software\\" + name
			, "path"
			, null
		);
		return path?.ToString();
	}
}

/*
 * Install creates the install folder and writes a placeholder sample-app.exe into it. It copies
 * the running program's assembly files there, then adds two desktop and two Start Menu shortcuts
 * that point at that exe. Uninstall deletes the folder and then each file in the list. Both
 * methods take their paths from GetFiles, so the files that Uninstall removes match the ones
 * Install made.
 */
using System.Runtime.InteropServices;
using File = System.IO.File;
using Path = System.IO.Path;

// use IWshShortcut for COM

namespace sample_installer.Internal;

internal static class FileSystemContent
{
	public static void Install(
		string path
	)
	{
		garretec.log.Log.Debug("FileSystemContent.Install");
		garretec.log.Log.Debug("   path : " + path);

		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentException("path cannot be null or empty");
		}

		GetFiles(
			path
			, out var exeFile
			, out var lnkFile1
			, out var lnkFile2
			, out var startMenuFile1
			, out var startMenuFile2
		);

		if (!Directory.Exists(path))
		{
			Directory.CreateDirectory(path);
		}

		//create a fake exe for fun
		System.IO.File.WriteAllText(exeFile, "not a real exe :P");

		CopyInstaller(path);

		// Each shortcut gets its icon from a different Windows system program, after %windir% is
		// expanded.
		CreateShortcut(lnkFile1, exeFile, Environment.ExpandEnvironmentVariables(@"%windir%\system32\notepad.exe"));
		CreateShortcut(lnkFile2, exeFile, Environment.ExpandEnvironmentVariables(@"%windir%\system32\mspaint.exe"));
		CreateShortcut(startMenuFile1, exeFile, Environment.ExpandEnvironmentVariables(@"%windir%\system32\cmd.exe"));
		CreateShortcut(startMenuFile2, exeFile, Environment.ExpandEnvironmentVariables(@"%windir%\system32\taskmgr.exe"));
	}

	public static void Uninstall(
		string path
	)
	{
		garretec.log.Log.Debug("FileSystemContent.Uninstall");
		garretec.log.Log.Debug("   path : " + path);

		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentException("path cannot be null or empty");
		}

		var files = GetFiles(
			path
			, out var exeFile
			, out var lnkFile1
			, out var lnkFile2
			, out var startMenuFile1
			, out var startMenuFile2
		);

		if (Directory.Exists(path))
		{
			// The folder is deleted with everything in it. A failure there only logs a warning, so
			// the shortcut deletions below still run.
			TryWarn(() =>
			{
				Directory.Delete(path, true);
			});
		}

		// The exe sits inside path, so it is normally gone already, and the File.Exists check
		// skips it. A failed shortcut delete here is not caught and goes up to the caller.
		foreach (var file in files)
		{
			if (File.Exists(file))
			{
				File.Delete(file);
			}
		}
	}

	/// <summary>
	/// Returns all five paths as a list and also as separate out values. The exe comes first,
	/// followed by the four shortcuts.
	/// </summary>
	private static List<string> GetFiles(
		string path
		, out string exeFile
		, out string lnkFile1
		, out string lnkFile2
		, out string startMenuFile1
		, out string startMenuFile2
	)
	{
		if (string.IsNullOrEmpty(path))
		{
			throw new ArgumentException("path cannot be null or empty");
		}

		exeFile = Path.Combine(path, "sample-app.exe");
		// Desktop and StartMenu resolve to the current user's folders, not the shared all-users
		// ones.
		lnkFile1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "sample app 1.lnk");
		lnkFile2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "sample app 2.lnk");
		startMenuFile1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "sample app A.lnk");
		startMenuFile2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "sample app B.lnk");

		var files = new List<string>()
		{
			exeFile
			, lnkFile1
			, lnkFile2
			, startMenuFile1
			, startMenuFile2
		};

		return files;
	}

	private static void CreateShortcut(
		string lnkFile
		, string targetFile
		, string? iconLocation = null
		)
	{
		// The shell object (CLSID 72C24DD5-D70A-438B-8A42-98424B88AFB8, WshShell) whose
		// CreateShortcut returns an IWshShortcut that Save writes to disk.
		dynamic shell = new IWshRuntimeLibrary.WshShell();
		IWshRuntimeLibrary.IWshShortcut link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(lnkFile);
		link.TargetPath = targetFile;
		// With a null iconLocation the shortcut keeps whatever icon it has by default.
		if (iconLocation != null)
		{
			link.IconLocation = iconLocation;
		}
		link.Save();
	}

	/// <summary>
	/// Copies each file in the entry assembly's folder whose name starts with the entry assembly's
	/// name or with a referenced assembly's name. Because the match is on a prefix,
	/// sample-installer.dll, .exe, .pdb and .runtimeconfig.json are all picked up. A referenced
	/// assembly with no file in that folder adds nothing. Existing copies are overwritten.
	/// </summary>
	private static void CopyInstaller(string path)
	{
		garretec.log.Log.Debug("FileSystemContent.CopyInstaller");
		var assembly = System.Reflection.Assembly.GetEntryAssembly();
		var dllFolder = Path.GetDirectoryName(assembly?.Location) ?? "";
		var dllNames = assembly?.GetReferencedAssemblies()
			.Select(assemblyName => assemblyName.Name!)
			.ToList()
			?? new List<string>();
		// Adds the entry assembly's own name, because GetReferencedAssemblies lists only its
		// dependencies.
		dllNames.Add(Path.GetFileNameWithoutExtension((assembly?.Location) ?? "") ?? "");
		List<string> dllFiles = new List<string>();
		foreach (var dllName in dllNames)
		{
			dllFiles.AddRange(Directory.GetFiles(dllFolder, dllName + "*", SearchOption.TopDirectoryOnly));
		}
		foreach (var dllFile in dllFiles)
		{
			File.Copy(dllFile, Path.Combine(path, Path.GetFileName(dllFile)), true);
		}
	}

	private static void TryWarn(Action action)
	{
		try
		{
			action();
		}
		catch (Exception ex)
		{
			garretec.log.Log.Warn("warning : " + ex.GetType().Name + " " + ex.Message);
		}
	}
}

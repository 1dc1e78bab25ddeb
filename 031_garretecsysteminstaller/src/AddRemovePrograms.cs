using Microsoft.Win32;
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using garretec.log;

namespace garretec.system.installer
{
  /// <summary>
  /// Helper functions to interact with the Windows Add/Remove programs registry
  /// </summary>
  public static class AddRemovePrograms
  {
    private const String UninstallKey = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall";


    /// <summary>
    /// Install
    /// adds a program to the Windows Add/Remove programs list
    /// </summary>
    /// <param name="path">
    /// dll full directory location
    /// </param>
    /// <param name="name">
    /// name of entry in the Add/Remove programs list
    /// </param>
    /// <param name="entryAssembly">
    ///  dll or exe assembly
    /// </param>
    public static void Install(String path, String name, Assembly entryAssembly)
    {
      Log.MethodParams(path, name, entryAssembly );

      if (String.IsNullOrEmpty(path))
      {
        throw new ArgumentException("path cannot be null or empty");
      }

      if (String.IsNullOrEmpty(name))
      {
        throw new ArgumentException("name cannot be null or empty");
      }

      Add(path, name, entryAssembly);
    }


    /// <summary>
    ///  Uninstall
    ///  removes a program from the Windows Add/Remove programs list
    /// </summary>
    /// <param name="name">
    /// name of program as it appears in the Add/Remove programs list
    /// </param>
    public static void Uninstall(String name)
    {
      Log.MethodParams(name );

      if (String.IsNullOrEmpty(name))
      {
        throw new ArgumentException("name cannot be null or empty");
      }

      Remove(name);
    }


    /// <summary>
    /// InstalledPath
    /// returns the path where this exe is installed
    /// </summary>
    /// <param name="name">
    /// name of program as it appears in the Add/Remove programs list
    /// </param>
    public static String InstalledPath(String name)
    {
      Log.MethodParams(name );

      if (String.IsNullOrEmpty(name))
      {
        throw new ArgumentException("name cannot be null or empty");
      }

      // Reads the value Add writes under the same key. A missing key or value gives null here, so
      // the method returns null rather than throwing.
      var uninstallString = Registry.GetValue(UninstallKey + "\\" + name, "UninstallString", null) as String;

      if (uninstallString == null)
      {
        return null;
      }

      // Splitting on quotes turns the value Add writes by default, quoted exe path followed by
      // arguments, into the bare exe path as the first part. Empty parts are dropped, so a leading
      // quote does not produce an empty first element.
      var uninstallStringParts = uninstallString.Split(new[] { '"' },
        StringSplitOptions.RemoveEmptyEntries);

      if (uninstallStringParts.Length == 0)
      {
        return null;
      }

      // GetDirectoryName gives an empty string for a bare file name with no directory, and that
      // case is returned as null too.
      var path = Path.GetDirectoryName(uninstallStringParts[0]);
      if (path != String.Empty)
      {
        return path;
      }

      return null;
    }


    /// <summary>
    /// Add
    /// adds a program to the Windows Add/Remove programs list
    /// </summary>
    /// <param name="path">
    /// dll full directory location
    /// </param>
    /// <param name="name">
    /// name of entry in the Add/Remove programs list
    /// defaults to Assembly.Name
    /// </param>
    /// <param name="entryAssembly">
    ///  defaults to Assembly.GetEntryAssembly()
    /// </param>
    /// <param name="uninstallString">
    /// defaults to exe path
    /// </param>
    /// <param name="comment">
    /// defaults to entryAssembly.Name
    /// </param>
    /// <param name="displayIcon">
    /// defaults to exe path
    /// </param>
    /// <param name="displayIconIndex">
    /// defaults to 0
    /// </param>
    /// <param name="displayName">
    /// defaults to name
    /// </param>
    /// <param name="displayVersion">
    /// defaults to entryAssembly version
    /// </param>
    /// <param name="noModify">
    /// defaults to 1
    /// </param>
    /// <param name="noRepair">
    /// defaults to 1
    /// </param>
    /// <param name="publisher">
    /// defaults to Renvetor Labs
    /// </param>
    public static void Add(String path, String name, Assembly entryAssembly,
      string? uninstallString = null,
      string? comment = null,
      string? displayIcon = null,
      int? displayIconIndex = null,
      string? displayName = null,
      string? displayVersion = null,
      int? noModify = null,
      int? noRepair = null,
      string? publisher = null
      )
    {
      Log.MethodParams(path, name, entryAssembly, uninstallString, comment, displayIcon, displayIconIndex, displayName, displayVersion, noModify, noRepair, publisher);

      if (string.IsNullOrEmpty(path))
      {
        throw new ArgumentException("path cannot be null or empty");
      }

      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentException("name cannot be null or empty");
      }

      // A null assembly falls back to the entry assembly, which can itself be null, so the name
      // below falls back to an empty string.
      entryAssembly ??= Assembly.GetEntryAssembly();

      var entryAssemblyName = entryAssembly?.GetName().Name ?? string.Empty;

      var exePath = Process.GetCurrentProcess().MainModule?.FileName;
      // The exe path is kept only if the file exists, so a missing main module and a stale path
      // are treated alike.
      if (!File.Exists(exePath)) exePath = null;

      // Prefers the copy of the running exe inside the install folder. For example, running from
      // C:\dl\setup.exe with path C:\prog gives C:\prog\setup.exe when that file exists, otherwise
      // the running exe itself.
      var combinedExeAssemblyName = exePath == null ? null : Path.Combine(path, Path.GetFileName(exePath));
      if (!File.Exists(combinedExeAssemblyName)) combinedExeAssemblyName = null;

      var exeFile = combinedExeAssemblyName ?? exePath;
      if (exeFile == null)
        Log.Warn("unable to find exe");

      // ReSharper disable once AssignNullToNotNullAttribute
      if (Path.GetDirectoryName(exeFile) == null)
      {
        Log.Warn("unable to find location");
      }

      var version = entryAssembly?.GetName()?.Version?.ToString();

      // Has no effect after the check above, since name is already known to be non-empty.
      name ??= entryAssemblyName;

      var key = UninstallKey + "\\" + name;
      var directoryInfo = new DirectoryInfo(path);
      // EstimatedSize is stored in kilobytes, so bytes are divided by 1024. For example, 5,000,000
      // bytes gives 4882. A missing folder gives 0.
      var estimatedSize = GetDirectorySize(directoryInfo) / 1024;

      comment ??= entryAssemblyName;
      displayIcon ??= exeFile;
      displayIconIndex ??= 0;
      displayName ??= name;
      displayVersion ??= version ?? "";
      noModify ??= 1;
      noRepair ??= 1;
      publisher ??= "Renvetor Labs";
      // Quoting exeFile keeps paths with spaces intact, and InstalledPath depends on that quote to
      // recover the exe path. If exeFile is null, the command still reads as two empty quotes plus
      // the arguments.
      uninstallString ??= "\"" + exeFile + "\"" + @" uninstall /logpath " + "\"%temp%\"";

      Log.Debug("AddRemovePrograms.Add");
      Log.Debug("   path             : " + path);
      Log.Debug("   name             : " + name);
      Log.Debug("   comment          : " + comment);
      Log.Debug("   displayIcon      : " + displayIcon);
      Log.Debug($"   displayIconIndex : {displayIconIndex}");
      Log.Debug("   displayName      : " + displayName);
      Log.Debug("   displayVersion   : " + displayVersion);
      Log.Debug($"   estimatedSize    : {estimatedSize}");
      Log.Debug($"   noModify         : {noModify}");
      Log.Debug($"   noRepair         : {noRepair}");
      Log.Debug("   publisher        : " + publisher);
      Log.Debug("   uninstallString  : " + uninstallString);

      Registry.SetValue(key, "Comments",       comment, RegistryValueKind.String);
      // DisplayIcon takes the form "file,index", for example "C:\prog\app.exe,0".
      Registry.SetValue(key, "DisplayIcon",    displayIcon + "," + displayIconIndex, RegistryValueKind.String);
      Registry.SetValue(key, "DisplayName",    displayName, RegistryValueKind.String);
      Registry.SetValue(key, "DisplayVersion", displayVersion, RegistryValueKind.String);
      // The long is written as a DWORD, so the size in kilobytes is expected to fit in 32 bits.
      Registry.SetValue(key, "EstimatedSize",  estimatedSize, RegistryValueKind.DWord);
      Registry.SetValue(key, "NoModify",       noModify, RegistryValueKind.DWord);
      Registry.SetValue(key, "NoRepair",       noRepair, RegistryValueKind.DWord);
      Registry.SetValue(key, "Publisher",      publisher, RegistryValueKind.String);
      Registry.SetValue(key, "UninstallString", uninstallString, RegistryValueKind.String);
    }


    /// <summary>
    /// Remove
    /// removes a program from the Windows Add/Remove programs list
    /// </summary>
    /// <param name="name">
    /// name of entry in the Add/Remove programs list
    /// </param>
    public static void Remove(string name)
    {
      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentException("name cannot be null or empty");
      }

      var registryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + name;

      // Deleting a key that is absent would throw, so the key is checked first and an absent entry
      // is left alone.
      if
      (
        Registry.LocalMachine.OpenSubKey(registryPath) != null
      )
      {
        Registry.LocalMachine.DeleteSubKeyTree(registryPath);
        return;
      }
    }


    private static long GetDirectorySize(DirectoryInfo directoryInfo)
    {
      long bytes = 0;

      if (directoryInfo.Exists == false)
      {
        return 0;
      }

      // Recurses through every subfolder. An unreadable folder throws out of Add.
      foreach (var file in directoryInfo.GetFiles())
        bytes += file.Length;

      foreach (var dir in directoryInfo.GetDirectories())
        bytes += GetDirectorySize(dir);

      return bytes;
    }
  }
}

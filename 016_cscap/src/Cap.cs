/*
 * Prepares an application capture package under a mounted folder: it finds the appinstall.cap
 * file, creates empty marker files beside it, builds file-extension and URL-protocol associations
 * from its registry entries, and can rewrite the capture with generalized paths. FindCapFile
 * yields the path that GetCapDirectory turns into the folder used by the two marker-file methods,
 * while GatherExtensions and UnTattooRegEntries take the cap file path directly. Both cap readers
 * use AdvancedCapReader.GetEntriesByType to split the content into registry, map, service, printer
 * driver and printer lists. UnTattooRegEntries changes those lists in memory and serializes them
 * back over the same file with AdvancedCapWriter. No state is kept between calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Text;
using garretec.log;
using obdetia_model;
using VirtFsService.CapSupport;
using static VirtFsService.CapSupport.CapFileStream;

#pragma warning disable CA1416

namespace cs_cap
{
    /// <summary>
    /// Static helpers only; each public method takes a path and either returns a value, fills an
    /// out list or writes to disk.
    /// </summary>
    public static class Cap
    {
        /// <summary>
        /// Returns the first appinstall.cap found anywhere below mountFolder, or null when none is
        /// found; which match is first depends on the order the file system enumerates them.
        /// </summary>
        public static string FindCapFile(string mountFolder)
        {
            Log.MethodParams(mountFolder);
            List<string> files = new List<string>();
            // SafeGetFiles absorbs access errors, so an unreadable mountFolder just yields an
            // empty list and a null result here rather than an exception.
            SafeGetFiles(mountFolder, "appinstall.cap", files);
            string capFile = null;
            if (files.Count > 0)
            {
                capFile = files[0];
            }

            if (string.IsNullOrEmpty(capFile))
            {
                Log.Warn("Cap.FindCapFile was unable to find capFile in '" + mountFolder + "'");
            }

            return capFile;
        }

        /// <summary>
        /// Null or empty input gives null, so a failed FindCapFile result can be passed straight
        /// through and the later methods bail out with a warning.
        /// </summary>
        public static string GetCapDirectory(string capFile)
        {
            Log.MethodParams(capFile);
            if (!string.IsNullOrEmpty(capFile))
            {
                return Path.GetDirectoryName(capFile);
            }
            return null;
        }

        public static void CreateFileSuppressACL(string capDirectory)
        {
            Log.MethodParams(capDirectory);
            if (string.IsNullOrEmpty(capDirectory))
            {
                Log.Warn("Cap.CreateFileSuppressACL capDirectory was null or empty, done");
                return;
            }
            string file = Path.Combine(capDirectory, "Suppress.ACL");
            Log.Debug("creating file '" + file + "'");
            // Writing null content creates an empty file, or truncates one that already exists;
            // only the file's presence carries meaning here.
            File.WriteAllText(file, null);
        }

        public static void CreateFileDisableShortPaths(string capDirectory)
        {
            Log.MethodParams(capDirectory);
            if (string.IsNullOrEmpty(capDirectory))
            {
                Log.Warn("Cap.CreateFileDisableShortPaths capDirectory was null or empty, done");
                return;
            }
            string file = Path.Combine(capDirectory, "DisableShortPaths");
            Log.Debug("creating file '" + file + "'");
            // Same empty-marker approach as CreateFileSuppressACL, with a different file name in
            // the same directory.
            File.WriteAllText(file, null);
        }

        /// <summary>
        /// Builds associations for the given shortcut links: for each HKCU UserChoice ProgId in the
        /// capture, it looks up that ProgId's open command on the machine running this code and
        /// ties the extension or protocol to the first link whose Target appears inside that
        /// command. The out list is always created first, so callers get an empty list, never null,
        /// when capFile is missing.
        /// </summary>
        public static void GatherExtensions(string capFile, List<PackageLink> links, out List<PackageFileAssociation> packageFileAssociations)
        {
            Log.MethodParams(capFile);
            packageFileAssociations = new List<PackageFileAssociation>();
            if (string.IsNullOrEmpty(capFile))
            {
                Log.Warn("Cap.GatherExtensions capFile was null or empty, done");
                return;
            }
            AdvancedCapReader advancedCapReader = new AdvancedCapReader(capFile);
            List<RegistryEntry> regEntries;
            List<MapEntry> mapEntries;
            List<ServiceEntry> serviceEntries;
            List<PrinterDriverEntry> printerDriverEntries;
            List<PrinterEntry> printerEntries;
            // Only the registry list is used below; the other out lists exist to satisfy the
            // reader's signature.
            advancedCapReader.GetEntriesByType(out regEntries, out mapEntries, out serviceEntries, out printerDriverEntries, out printerEntries);

            int extLinkCount = 0;

            // match extensions to registry entries
            string extensionPattern = @"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\(\.\w*)\\UserChoice";
            // Group 1 captures the protocol name, e.g. the key
            // ...\UrlAssociations\mailto\UserChoice yields "mailto"; because of \w*, names
            // containing characters such as '-' or '+' do not match and are logged as skipped.
            string protocolPattern = @"HKCU\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\(\w*)\\UserChoice";
            UnicodeEncoding unicodeEncoding = new UnicodeEncoding();
            for (int i = 0; i < regEntries.Count(); i++)
            {
                RegistryEntry regEntry = regEntries[i];
                if (regEntry.key_name.StartsWith("HKCU", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (regEntry.key_name.StartsWith(@"HKCU\Software\Microsoft\Windows\Shell\Associations\UrlAssociations", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Log.Debug($"** URL Association found: {regEntry.key_name}");
                        if (regEntry.data_type == (uint)RegFlag.reg_type.REG_SZ)
                        {
                            Match rm = Regex.Match(regEntry.key_name, protocolPattern, RegexOptions.IgnoreCase);
                            if (rm.Success)
                            {
                                if (regEntry.value_name.Equals("ProgId", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string protocolText = rm.Groups[1].ToString();
                                    Log.Debug($"** URL Association found: Protocol is: {protocolText}");
                                    // ProgId data is stored as UTF-16 with a terminating null,
                                    // which TrimEnd removes before the name is used as a registry
                                    // path.
                                    string progIdText = unicodeEncoding.GetString(regEntry.data);
                                    progIdText = progIdText.TrimEnd('\0');
                                    Log.Debug($"** URL Association found: Value: {regEntry.value_name} Original data: <{progIdText}> Len={regEntry.data_size}");
                                    // Registry.ClassesRoot reads the host's HKCR, not the captured
                                    // hive, so a ProgId only resolves if it is registered on this
                                    // machine.
                                    RegistryKey progIdKey = Registry.ClassesRoot.OpenSubKey(progIdText + @"\shell\open\command");
                                    if (progIdKey != null)
                                    {
                                        if (progIdKey.GetValue(null) is string command && !string.IsNullOrEmpty(command))
                                        {
                                            Log.Debug($"Command for {protocolText}: {command}");
                                            // Matching is a plain case-sensitive substring test
                                            // against the command line, and FindIndex returns the
                                            // first link that fits, so link order decides ties.
                                            int lnkIndex = links.FindIndex(l => l.Target != null && command.Contains(l.Target));
                                            if (lnkIndex != -1)
                                            {
                                                Log.Debug($"Link {lnkIndex} matched to command {command}");
                                                // Protocols gather on the link's non-browser entry;
                                                // for example, link 0 seeing "mailto" then "http"
                                                // ends with {mailto, http} plus a separate {http}
                                                // entry flagged SetBrowser.
                                                int paIndex = packageFileAssociations.FindIndex(l => l.LinkIndex == lnkIndex && !l.SetBrowser);
                                                if (paIndex != -1)
                                                {
                                                    if (!packageFileAssociations[paIndex].Extensions.Contains(protocolText)) packageFileAssociations[paIndex].Extensions.Add(protocolText);
                                                    if (protocolText.Equals("http", StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        packageFileAssociations.Add(new PackageFileAssociation
                                                        {
                                                            Extensions = [protocolText],
                                                            LinkIndex = lnkIndex,
                                                            SetBrowser = true
                                                        });
                                                    }
                                                }
                                                else
                                                {
                                                    // When http is the first protocol seen for a link,
                                                    // the new entry is itself the SetBrowser one, so a
                                                    // later protocol for that link fails the !SetBrowser
                                                    // search and gets its own non-browser entry.
                                                    packageFileAssociations.Add(new PackageFileAssociation
                                                    {
                                                        Extensions = [protocolText],
                                                        LinkIndex = lnkIndex,
                                                        SetBrowser = protocolText.Equals("http", StringComparison.InvariantCultureIgnoreCase)
                                                    });
                                                }
                                                ++extLinkCount;
                                            }
                                            else Log.Debug("   No shortcut found for the command:" + command);
                                        }
                                        else Log.Debug("   No command found for protocol:" + protocolText);
                                    }
                                    else Log.Debug("   progIdKey regkey was null for progID:" + progIdText);
                                }
                                else Log.Debug("   regEntry.value_name was not equal to 'ProgId'");
                            }
                            else Log.Debug("   regEntry.key_name did not match regex. regEntry.key_name:" + regEntry.key_name);
                        }
                        else Log.Debug($"   regEntry.data_type was not reg_sz. regEntry.data_type:{regEntry.data_type}");
                    }
                    else if (regEntry.key_name.StartsWith(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Log.Debug("** Extension found: " + regEntry.key_name);
                        if (regEntry.data_type == (uint)RegFlag.reg_type.REG_SZ)
                        {
                            // Group 1 includes the leading dot, e.g. ...\FileExts\.txt\UserChoice
                            // yields ".txt".
                            Match rm = Regex.Match(regEntry.key_name, extensionPattern, RegexOptions.IgnoreCase);
                            if (rm.Success)
                            {
                                if (regEntry.value_name.Equals("ProgId", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string extensionText = rm.Groups[1].ToString();
                                    Log.Debug($"** Extension found: Extension is: {extensionText}");
                                    string progIdText = unicodeEncoding.GetString(regEntry.data);
                                    progIdText = progIdText.TrimEnd('\0');
                                    Log.Debug($"** Extension found: Value: {regEntry.value_name} Original data: <{extensionText}> Len={regEntry.data_size}");
                                    RegistryKey progIdKey = Registry.ClassesRoot.OpenSubKey(progIdText + @"\shell\open\command");
                                    if (progIdKey != null)
                                    {
                                        if (progIdKey.GetValue(null) is string command && !string.IsNullOrEmpty(command))
                                        {
                                            Log.Debug($"Command for {extensionText}: {command}");
                                            int lnkIndex = links.FindIndex(l => l.Target != null && command.Contains(l.Target));
                                            if (lnkIndex != -1)
                                            {
                                                Log.Debug($"Link {lnkIndex} matched to command {command}");
                                                // Unlike the URL branch, this search ignores
                                                // SetBrowser, so an extension joins whichever entry
                                                // for that link comes first in the list.
                                                int paIndex = packageFileAssociations.FindIndex(l => l.LinkIndex == lnkIndex);
                                                if (paIndex != -1)
                                                {
                                                    if (!packageFileAssociations[paIndex].Extensions.Contains(extensionText)) packageFileAssociations[paIndex].Extensions.Add(extensionText);
                                                }
                                                else
                                                {
                                                    packageFileAssociations.Add(new PackageFileAssociation
                                                    {
                                                        Extensions = [extensionText],
                                                        LinkIndex = lnkIndex
                                                    });
                                                }
                                                ++extLinkCount;
                                            }
                                            else Log.Debug("   No shortcut found for the command:" + command);
                                        }
                                        else Log.Debug("   No command found for ext:" + extensionText);
                                    }
                                    else Log.Debug("   progIdKey regkey was null for progID:" + progIdText);
                                }
                                else Log.Debug("   regEntry.value_name was not equal to 'ProgId'");
                            }
                            else Log.Debug("   regEntry.key_name did not match regex. regEntry.key_name:" + regEntry.key_name);
                        }
                        else Log.Debug($"   regEntry.data_type was not reg_sz. regEntry.data_type:{regEntry.data_type}");
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the current user's profile prefix in HKCU string values and normalizes printer
        /// paths, then rewrites the cap file; the file is left untouched when no registry value
        /// needed changing.
        /// </summary>
        public static void UnTattooRegEntries(string capFile)
        {
            Log.MethodParams(capFile);
            if (string.IsNullOrEmpty(capFile))
            {
                Log.Warn("Cap.UnTattooRegEntries capFile was null or empty, done");
                return;
            }
            AdvancedCapReader advancedCapReader = new AdvancedCapReader(capFile);
            advancedCapReader.GetEntriesByType(out List<RegistryEntry> regEntries, out List<MapEntry> mapEntries, out List<ServiceEntry> serviceEntries, out List<PrinterDriverEntry> printerDriverEntries, out List<PrinterEntry> printerEntries);

            int count = UnTattooRegEntriesInList(regEntries);
            Log.Debug($"Untattoo count: {count}");
            if (count > 0)
            {
                // Printer lists are passed by ref because MapPathsToOriginal replaces them with
                // new lists rather than editing them in place.
                MapPathsToOriginal(regEntries, mapEntries, serviceEntries, ref printerEntries, ref printerDriverEntries);

                AdvancedCapWriter advancedCapWriter = new AdvancedCapWriter();
                MemoryStream memStream = advancedCapWriter.CreateFromEntries(regEntries, mapEntries, serviceEntries, printerEntries, printerDriverEntries);
                // FileMode.Create truncates the existing capture, so the whole file becomes the
                // newly serialized content.
                using (FileStream fileStream = new FileStream(capFile, FileMode.Create, FileAccess.Write))
                {
                    memStream.CopyTo(fileStream);
                }
            }
        }

        /// <summary>
        /// Returns how many HKCU REG_SZ values started with the profile path and were rewritten.
        /// </summary>
        static int UnTattooRegEntriesInList(List<RegistryEntry> regEntries)
        {
            int count = 0;
            string profilePath = (OperatingSystem.IsWindows() ? Environment.GetEnvironmentVariable("USERPROFILE") : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))?.TrimEnd('\\') ?? "";
            UnicodeEncoding unicodeEncoding = new UnicodeEncoding();

            for (int i = 0; i < regEntries.Count(); i++)
            {
                RegistryEntry regEntry = regEntries[i];
                if (regEntry.key_name.StartsWith("HKCU", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (regEntry.data_type == (int)RegFlag.reg_type.REG_SZ)
                    {
                        string value = unicodeEncoding.GetString(regEntry.data);
                        value = value.TrimEnd('\0');
                        // The prefix test ignores case, so a value stored with different
                        // drive-letter or folder casing still matches.
                        if (value.StartsWith(profilePath, StringComparison.CurrentCultureIgnoreCase))
                        {
                            value = "++++%userprofile%++++" + value.Substring(profilePath.Length);
                            // The new bytes carry no terminating null since it was trimmed above,
                            // and both size fields are set to the new byte count so the writer
                            // serializes the shorter or longer data consistently.
                            regEntry.data = unicodeEncoding.GetBytes(value);
                            regEntry.data_size = (ulong)regEntry.data.Length;
                            regEntry.original_data_size = regEntry.data_size;
                            // Stores the modified entry back at index i so the list holds the
                            // rewritten data.
                            regEntries[i] = regEntry;
                            ++count;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Converts printer driver file paths from redirected form back to drive-letter form,
        /// reduces printer monitor and processor paths to bare file names, and recomputes every
        /// string size field as UTF-16 byte counts (length times two, e.g. "abc" gives 6).
        /// </summary>
        static void MapPathsToOriginal(List<RegistryEntry> regEntries, List<MapEntry> mapEntries, List<ServiceEntry> serviceEntries, ref List<PrinterEntry> printerEntries, ref List<PrinterDriverEntry> printerDriverEntries)
        {
            var apd = printerDriverEntries.Select(r =>
            {
                r.driver_path = CapFileGetOriginalPath(r.driver_path);
                r.driver_path_size = (uint)(r.driver_path.Length * 2);
                r.data_file = CapFileGetOriginalPath(r.data_file);
                r.data_file_size = (uint)(r.data_file.Length * 2);
                r.config_file = CapFileGetOriginalPath(r.config_file);
                r.config_file_size = (uint)(r.config_file.Length * 2);
                r.help_file = CapFileGetOriginalPath(r.help_file);
                r.help_file_size = (uint)(r.help_file.Length * 2);
                r.dependent_files = ConvertDependentPathsToOriginal(r.dependent_files);
                r.dependent_files_size = (uint)(r.dependent_files.Length * 2);
                r.default_data_size = (uint)(r.default_data.Length * 2);
                r.environment_size = (uint)(r.environment.Length * 2);
                r.hardware_id_size = (uint)(r.hardware_id.Length * 2);
                r.mfg_name_size = (uint)(r.mfg_name.Length * 2);
                r.monitor_name_size = (uint)(r.monitor_name.Length * 2);
                r.name_size = (uint)(r.name.Length * 2);
                r.oem_url_size = (uint)(r.oem_url.Length * 2);
                r.provider_size = (uint)(r.provider.Length * 2);
                r.previous_names_size = (uint)(r.previous_names.Length * 2);
                return r;
            });
            // Select runs lazily, so the lambdas above only execute here, when ToList materializes
            // the new list assigned back through the ref parameter.
            printerDriverEntries = apd.ToList();

            var ape = printerEntries.Select(r =>
            {
                // Keeps only the file name, e.g. a full path to a DLL becomes just the DLL's name.
                r.port.monitor_dll = Path.GetFileName(r.port.monitor_dll);
                r.print_processor = Path.GetFileName(r.print_processor);
                r.print_processor_size = (uint)(r.print_processor.Length * 2);
                r.server_name_size = (uint)(r.server_name.Length * 2);
                r.printer_name_size = (uint)(r.printer_name.Length * 2);
                r.share_name_size = (uint)(r.share_name.Length * 2);
                r.port_name_size = (uint)(r.port_name.Length * 2);
                r.driver_name_size = (uint)(r.driver_name.Length * 2);
                r.comment_size = (uint)(r.comment.Length * 2);
                r.location_size = (uint)(r.location.Length * 2);
                r.sep_file_size = (uint)(r.sep_file.Length * 2);
                r.data_type_size = (uint)(r.data_type.Length * 2);
                r.parameters_size = (uint)(r.parameters.Length * 2);
                return r;
            });
            printerEntries = ape.ToList();
        }

        /// <summary>
        /// Handles a null-separated list of paths: each piece is converted on its own and the
        /// pieces are rejoined with nulls plus one more null, e.g. "a\0b" becomes "a\0b\0".
        /// </summary>
        static string ConvertDependentPathsToOriginal(string src)
        {
            List<string> paths = new List<string>();
            var strings = src.Split('\0');
            foreach (var s in strings)
            {
                string path = CapFileGetOriginalPath(s);
                paths.Add(path);
            }
            return string.Join('\0', paths) + '\0';
        }

        /// <summary>
        /// Turns a redirected path back into a drive path by taking the text after the first
        /// \Volumes\ and inserting a colon after the drive letter: ...\Volumes\C\Program
        /// Files\x.dll becomes C:\Program Files\x.dll; paths without \Volumes\ are returned
        /// unchanged.
        /// </summary>
        static string CapFileGetOriginalPath(string redirectPath)
        {
            var volIndex = redirectPath.IndexOf(@"\Volumes\", StringComparison.CurrentCultureIgnoreCase);
            if (volIndex == -1) return redirectPath;

            // 9 is the length of "\Volumes\", so the substring starts at the drive letter.
            string path = redirectPath.Substring(volIndex + 9);
            if (!string.IsNullOrWhiteSpace(path))
            {
                // need : for drive letter
                path = path.Insert(1, ":");
            }
            return path;
        }

        /// <summary>
        /// Appends to files every path under path matching pattern, searching subfolders too. It
        /// first tries one recursive Directory.GetFiles call; if that throws, for example because
        /// one subfolder is inaccessible, it falls back to listing this folder's own files and
        /// subfolders and recursing into each subfolder, so one bad folder does not lose the rest.
        /// </summary>
        public static void SafeGetFiles(string path, string pattern, List<string> files)
        {
            Log.MethodParams(path, pattern);
            try
            {
                // When GetFiles throws, AddRange receives nothing, so the fallback below does not
                // produce duplicates from this attempt.
                files.AddRange(Directory.GetFiles(path, pattern, SearchOption.AllDirectories));
            }
            catch (Exception err)
            {
                Log.Debug($"Cap.SafeGetFile 1e {err.GetType()} {err.Message}");
                try
                {

                    IEnumerable<string> targetFiles = Directory.EnumerateFiles(path, pattern, SearchOption.TopDirectoryOnly);
                    foreach (string file in targetFiles)
                    {
                        try
                        {
                            files.Add(file);
                        }
                        catch (Exception err2)
                        {
                            Log.Debug($"Cap.SafeGetFile 2e {err2.GetType()} {err2.Message}");
                        }
                    }
                }
                catch
                {
                    // Do nothing
                }

                var subDirs = new List<string>();
                try
                {
                    // If listing subdirectories fails, the error is logged and the search stops
                    // descending below this folder while keeping what was already collected.
                    IEnumerable<string> subd = Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly);
                    foreach (string dir in subd)
                    {
                        try
                        {
                            subDirs.Add(dir);
                        }
                        catch (Exception err3)
                        {
                            Log.Debug($"Cap.SafeGetFile 3e {err3.GetType()} {err3.Message}");
                        }
                    }
                }
                catch (Exception err4)
                {
                    Log.Debug($"Cap.SafeGetFile 4e {err4.GetType()} {err4.Message}");
                }

                // Each recursive call again tries the fast recursive search first and only drops
                // to per-folder listing where that throws.
                foreach (string subdir in subDirs)
                    SafeGetFiles(subdir, pattern, files);
            }
        }
    }
}

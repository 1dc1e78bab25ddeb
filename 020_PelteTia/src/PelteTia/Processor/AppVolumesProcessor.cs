/*
 * Turns an App Volumes package directory into a VHD-based package with a package.xml and icon file
 * next to it. CanProcess finds a GUID-named subdirectory and repoints the shared _args.InputPath
 * at it, so it must run before Process. Process reads METADATA/_meta.yml to fill an embedded XML
 * template, creates and mounts a VHD, and copies SVROOT into a CAP directory tree. It then reads
 * the AvReg/Snapvol.dat hive into registry, service and printer entries and writes appinstall.cap
 * into the tree. Last, it records size, shortcuts and icon in package.xml and saves it. File
 * entries are gathered before registry entries because the printer lookup receives the file entry
 * list.
 */
using DiscUtils.Ntfs;
using PelteTia.Processor.Model;
using PelteTia.Processor.Util;
using PelteTia.Util;
using static PelteTia.Processor.MsixProcessor;
using log4net;
using Registry;
using Registry.Abstractions;
using Registry.Cells;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using VirtFsService;
using VirtFsService.CapSupport;
using static VirtFsService.CapSupport.CapFileStream;
using VirtFsService.Extensions;
using ZetaLongPaths;

namespace PelteTia.Processor;

internal class AppVolumesProcessor : IProcessor
{
        /// <summary>
        /// Bundles the values handed to each level of AddFilesRecursively; only SourceDir and
        /// TargetDir change from one level to the next, the rest is copied from the caller.
        /// </summary>
        public struct AddFilesArgs
        {
            public VhdBuilder Builder { get; set; }
            public string CapDirPath { get; set; }
            public string TargetBasePath { get; set; }
            public string SourceDir { get; set; }
            public string TargetDir { get; set; }
        }

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared with the caller and changed by CanProcess, which overwrites InputPath; Process
        /// and ProcessFsEntries read InputPath, OutputPath and VhdSize from it.
        /// </summary>
        private readonly ProcessorArgs _args;
        /// <summary>
        /// Matches five hex groups of 8-4-4-4-12 digits, anchored to the whole name; the opening
        /// and closing braces are each optional on their own.
        /// </summary>
        private static readonly string GuidPattern = @"^({){0,1}[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}(}){0,1}$";
        private readonly Regex _guidRegex = new(GuidPattern, RegexOptions.Compiled);

        public AppVolumesProcessor(ProcessorArgs args)
        { 
            _args = args;
        }

        /// <summary>
        /// Besides answering yes or no, this has a side effect: on success _args.InputPath points
        /// at the GUID directory rather than the path passed in.
        /// </summary>
        public bool CanProcess(string inputPath)
        {
            // A file or missing path is rejected before any directory enumeration, which would
            // otherwise throw.
            if (!Directory.Exists(inputPath))
            {
                return false;
            }

            // See if we find a UUID in the format:
            // {AEC0EA3D-A403-4E64-BD7D-58269C312C80}

            Logger.Debug($"Checking if AppVolumes package exists at path: {inputPath}.");
            var found = false;

            // Only the first GUID-named subdirectory that GetDirectories returns is used; any
            // others are ignored, and that method does not promise a sorted order.
            foreach (var dir in Directory.GetDirectories(inputPath))
            {
                var dirName = Path.GetFileName(dir);

                if (_guidRegex.IsMatch(dirName))
                {
                    Logger.Info($"Found AppVolumes package at path: {dir}.");
                    // Set the input path to the directory that contains the METADATA and SVROOTDIR directories.
                    // Then import from there.
                    _args.InputPath = dir;
                    // found separates the no-match case, in which _args.InputPath keeps its
                    // earlier value.
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                return false;
            }

            // Only METADATA is checked here, although Process also reads SVROOT and AvReg beneath
            // the same directory.
            if (!Directory.Exists(Path.Combine(_args.InputPath, "METADATA")))
            {
                Logger.Error($"AppVolumes package at path: {_args.InputPath} does not contain a METADATA directory.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the whole output package; a failure to create or mount the VHD logs and returns
        /// with no package.xml written, and any exception is logged and rethrown.
        /// </summary>
        public void Process()
        {
            Logger.Info($"Processing AppVolumes package at path: {_args.InputPath}.");
            // Validation runs before any file is read or created, so invalid arguments leave no
            // partial output.
            _args.Validate();
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                // fsEntries and lnkEntries are filled in place by ProcessFsEntries; the registry
                // and service lists are replaced through ProcessRegEntries' out parameters.
                var regEntries = new List<RegistryEntry>();
                var fsEntries = new List<MapEntry>();
                var lnkEntries = new List<MapEntry>();
                var serviceEntries = new List<ServiceEntry>();
                // Input directories
                var metadataDir = Path.Combine(_args.InputPath, "METADATA");
                // Each top-level folder under SVROOT becomes a folder under Volumes\C inside the
                // CAP tree.
                var svrootDir = Path.Combine(_args.InputPath, "SVROOT");

                var metadataFile = Path.Combine(metadataDir, "_meta.yml");
                var avRegDir = Path.Combine(_args.InputPath, "AvReg");
                Logger.Info($"Processing metadata file: {metadataFile}.");
                // Yields only the items that carry VolumeType or ApplicationID keys; package
                // naming below depends on at least one application being present.
                var metadata = DeserializeMetadata(metadataFile);
                Logger.Info($"Metadata deserialized. Application count: {metadata.Applications.Count}.");

                // Create the output package.xml
                var packageXml = GetPackageFromMetadata(metadata, _args, out var displayName, out var vhdFileName);
                // displayName is the first application's DisplayName, and vhdFileName is
                // OutputPath/<safe stem>/<safe name>.vhdx, so its parent is the per-package folder
                // created next.
                Logger.Debug($"Got package information from metadata. Display name: {displayName}, VHD file name: {vhdFileName}.");

                // Get parent directory of output
                var outputDir = RedirectUtil.GetParentPath(vhdFileName);

                // Create the output directory if it doesn't exist
                if (!Directory.Exists(_args.OutputPath))
                {
                    // OutputPath is created first, so the nested per-package folder created below
                    // has a parent.
                    Directory.CreateDirectory(_args.OutputPath);
                }

                Logger.Info($"Creating package output directory: {outputDir}.");
                // The per-package folder that will hold the VHD, its package.xml and its
                // .package.ico.
                Directory.CreateDirectory(outputDir);

                Logger.Info($"Opening VHD at path: {vhdFileName} in order to write output.");
                
                // The same VhdSize goes unscaled into SizeInGb but is multiplied by 1024 here, so
                // 10 becomes 10240.
                if (!VhdUtil.CreateVhdAlt(FileNameUtil.GetSafeFilename(displayName), vhdFileName, _args.VhdSize * 1024))
                {
                    Logger.Error("Failed to create VHD. Unable to proceed with import.");
                    return;
                }

                // A fresh GUID gives each run its own mount folder: Documents\TEMP on Windows, the
                // system temp folder elsewhere.
                var mountPoint = OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TEMP", Guid.NewGuid().ToString())
                    : Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

                // The mount point is where ProcessFsEntries creates the CAP directories, so
                // nothing can be copied if mounting fails.
                if (!VhdUtil.MountVhd(vhdFileName, mountPoint))
                {
                    Logger.Error("Failed to mount VHD. Unable to proceed with import.");
                    return;
                }

                // The CAP root name joins a UTC timestamp (with a literal "UTC" between date and
                // time), the sanitized display name and a trailing "-1".
                var caprootDir = Path.Combine(mountPoint, $"{DateTime.UtcNow:yyyy-MM-ddUTCHH-mm-ss-fff}-{FileNameUtil.GetSafeFilename(displayName)}-1");
                Logger.Debug($"CAP directory path: {caprootDir}.");

                // A using declaration keeps the builder open until Process returns, so it is still
                // open when the VHD length is read below.
                using var builder = new VhdBuilder(vhdFileName);
                // Must run before ProcessRegEntries, whose printer lookup is given the file
                // entries collected here.
                ProcessFsEntries(builder, fsEntries, lnkEntries, caprootDir, svrootDir, displayName, mountPoint);
                ProcessRegEntries(fsEntries, out regEntries, out serviceEntries, out var printerEntries, out var printerDriverEntries, avRegDir);
                // The CAP stream gathers every entry list; printer lists come from
                // ProcessRegEntries and stay empty if the hive or its services key cannot be read.
                var capStream = CapUtil.GetCapStream(fsEntries, regEntries, serviceEntries, printerEntries, printerDriverEntries);
                // Backslashes are used here regardless of platform, matching how ProcessFsEntries
                // builds the Data folder path.
                builder.AddFile(capStream, $"{caprootDir}\\Data\\appinstall.cap");

                Logger.Debug($"Getting VHD: {vhdFileName} current size to input into package.xml");
                var vhdFile = new FileInfo(vhdFileName);
                // Read after appinstall.cap has been added, so ActualSizeInBytes reflects the file
                // as it stands at this point.
                var packageSize = vhdFile.Length;

                // Update the package.xml with the current size in bytes
                packageXml.XPathSelectElement("Package/ActualSizeInBytes").SetValue(packageSize);

                // Placed beside the VHD as <vhd stem>.package.xml.
                var outputFile = Path.Combine(RedirectUtil.GetParentPath(vhdFileName), Path.GetFileNameWithoutExtension(vhdFileName) + ".package.xml");

                // Read the lnk file data          
                var lnkList = new List<Lnk>();
                // lnkEntries holds the .lnk entries in the order they were found, before the file
                // list was sorted.
                Logger.Info($"Processing {lnkEntries.Count()} lnk files.");

                foreach (var mapEntry in lnkEntries)
                {
                    Logger.Debug($"Processing lnk file: {mapEntry.target_path}.");
                    try
                    {
                        // Reads the shortcut from target_path, the copied location, not from
                        // orig_path.
                        Lnk? lnkData = LnkUtil.GetLnkData(mapEntry.target_path);

                        if (lnkData is null)
                        {
                            Logger.Warn($"Failed to get lnk data for {mapEntry.orig_path}. Skipping.");
                            continue;
                        }

                        lnkList.Add(lnkData);
                    }
                    catch (Exception ex)
                    {
                        // One bad shortcut is logged and skipped; the rest are still processed.
                        Logger.Warn($"Error processing lnk file: {mapEntry.target_path}. {ex.Message}");
                    }
                }

                // Write the lnk data to the package.xml
                var linkElems = packageXml.XPathSelectElement("Package/Links")!;

                foreach (var lnk in lnkList)
                {
                    // Only Location is mapped back to its original path; target, icon and working
                    // directory paths are written as stored in the shortcut.
                    var linkElem = new XElement("Link",
                        new XElement("Location", RedirectUtil.GetOriginalPath(lnk.Location)),
                        new XElement("IconIndex", lnk.IconIndex),
                        new XElement("IconLocation", lnk.IconLocation),
                        new XElement("Arguments", lnk.Arguments),
                        new XElement("Description", lnk.Description),
                        new XElement("Hotkey", lnk.Hotkey),
                        new XElement("Target", lnk.Target),
                        new XElement("ShowCommand", lnk.ShowCommand),
                        new XElement("WorkingDirectory", lnk.WorkingDirectory));

                    linkElems.Add(linkElem);
                }

                // Get the icon from the shortcut and write it to the package.xml as well.
                // Default to icon from first link
                if (lnkList.Any())
                {
                    // Only the first shortcut supplies the package icon.
                    var lnk = lnkList.FirstOrDefault();
                    var iconLocation = lnk.IconLocation;
                    // With no IconLocation the shortcut target is used instead; both are mapped
                    // into the CAP tree with GetRedirectPath so the icon is read from the copied
                    // files.
                    if (String.IsNullOrEmpty(iconLocation))
                    {
                        iconLocation = RedirectUtil.GetRedirectPath(caprootDir, lnk.Target);
                    }
                    else
                    {
                        iconLocation = RedirectUtil.GetRedirectPath(caprootDir, iconLocation);
                    }
                    
                    Logger.Debug($"Updating package.xml with icon from: {iconLocation}.");
                    // Replaces the template icon only if extraction succeeds; failures are logged
                    // inside UpdatePackageIcon and do not stop Process.
                    UpdatePackageIcon(packageXml, iconLocation);
                    Logger.Debug("Icon updated in package.xml.");

                    // Also write the icon to a .ico file in the output directory
                    Logger.Debug("Creating package Icon file.");
                    // Named <vhd stem>.package.ico, but written by CreateWin32ResourceDll from the
                    // extracted icon list.
                    var icoFile = Path.Combine(RedirectUtil.GetParentPath(vhdFileName), Path.GetFileNameWithoutExtension(vhdFileName) + ".package.ico");
                    // Uses the same redirected path that the package.xml icon was taken from.
                    var icons = IconExtractor.ExtractIcons(iconLocation);

                    if (icons.Count > 0)
                    {
                        IconUtil.CreateWin32ResourceDll(icoFile, icons);
                    }
                    else
                    {
                        Logger.Info($"No icons found in {lnk.IconLocation}. Skipping.");
                    }
                }
                else
                {
                    Logger.Info("No lnk files found. Skipping icon update.");
                }

                // FileMode.Create overwrites an existing package.xml of the same name.
                using (var fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                {
                    packageXml.Save(fs);
                }

                Logger.Info($"Package.xml written to: {outputFile}.");

                stopwatch.Stop();
                Logger.Info($"Package import completed! Runtime: {stopwatch.Elapsed.TotalSeconds}s");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error processing AppVolumes package: {ex.Message}");
                // The exception is rethrown after logging, so callers still see the failure with
                // its stack trace.
                throw;
            }

            // Reached only when the try block completes; the early returns on VHD creation or
            // mount failure skip this line.
            Logger.Info("AppVolumes package processed");
        }

        /// <summary>
        /// Reads the package's captured registry hive and converts it to registry, service and
        /// printer entries under a root renamed to REGISTRY.
        /// </summary>
        private void ProcessRegEntries(List<MapEntry> fsEntries, out List<RegistryEntry> allRegEntries, out List<ServiceEntry> allServiceEntries, out List<PrinterEntry> printerEntries, out List<PrinterDriverEntry> printerDriverEntries, String avRegDir)
        {
            // All out lists are assigned first, so every early return below leaves empty lists
            // rather than unassigned ones.
            allRegEntries = new List<RegistryEntry>();
            allServiceEntries = new List<ServiceEntry>();
            printerEntries = new List<PrinterEntry>();
            printerDriverEntries = new List<PrinterDriverEntry>();
            Logger.Debug($"Processing registry entries. AvReg path: {avRegDir}.");

            // Create regsitry hive from Snapvol.dat
            var datFilePath = Path.Combine(avRegDir, "Snapvol.dat");
            Logger.Debug($"Snapvol.dat path: {datFilePath}.");

            var hive = new RegistryHive(datFilePath);

            if (hive is null)
            {
                Logger.Error($"Failed to load registry hive: {datFilePath}. Unable to process registry entries.");
                return;
            }

            // A hive that fails to parse yields no registry, service or printer entries, but
            // Process still goes on to write the CAP file.
            if (!hive.ParseHive())
            {
                Logger.Error($"Failed to parse registry hive: {datFilePath}. Unable to process registry entries.");
                return;
            }

            Logger.Debug("Registry hive loaded and parsed. Processing keys and values.");
            var rootKey = hive.Root;

            if (rootKey is null)
            {
                Logger.Error($"Failed to load root key from registry hive: {datFilePath}. Unable to process registry entries.");
                return;
            }

            // We need to rename the root-level key to "REGISTRY"
            // This ensures the root is appropriately represented
            KeyNode newKeyNode = RegfHelper.FromBytes(rootKey.NkRecord.RawBytes);
            // The name buffer is zeroed first so bytes from a longer original name cannot trail
            // after "REGISTRY".
            Array.Clear(newKeyNode.KeyName, 0, newKeyNode.KeyName.Length);
            var bytes = Encoding.ASCII.GetBytes("REGISTRY");

            for (int i = 0; i < bytes.Length; i++)
            {
                newKeyNode.KeyName[i] = bytes[i];
            }

            // Eight ASCII bytes; only this many bytes of the buffer count as the name.
            newKeyNode.KeyNameLength = (ushort)Encoding.ASCII.GetByteCount("REGISTRY");

            // The rebuilt record keeps the original relative offset and registry reference, only
            // its name bytes differ.
            var newNk = new NkCellRecord(RegfHelper.ToBytes(newKeyNode), rootKey.NkRecord.RelativeOffset, rootKey.NkRecord.Registry);
            Logger.Debug($"New KeyNode created from root key. Name: {newKeyNode.KeyName}.");

            // Create new RegistryKey object to use
            var newRoot = new RegistryKey(newNk, null);

            // We have to re-assign the children
            // The root's parent is null
            foreach (var subKey in rootKey.SubKeys)
            {
                // Each child is pointed at the renamed root so paths built by walking parents
                // start at REGISTRY; the original root is no longer used after this.
                subKey.Parent = newRoot;
                newRoot.SubKeys.Add(subKey);
            }

            Logger.Debug($"Getting registry entries from root key: {newRoot.KeyName}.");
            allRegEntries.AddRange(RegistryUtil.GetRegEntriesFromKey(newRoot, false, false));

            // Get services from services key
            var servicesKey = RegistryUtil.GetSubkeyByName(newRoot, "services"); 

            // Returning here also skips the printer lookup, so printer and driver lists stay empty
            // when there is no services key.
            if (servicesKey is null)
            {
                Logger.Error($"Failed to get services key from registry hive: {datFilePath}. Unable to process service entries.");
                return;
            }

            Logger.Debug($"Getting service entries from services key: {servicesKey.KeyName}.");
            allServiceEntries.AddRange(RegistryUtil.GetServiceEntries(servicesKey));
            Logger.Debug($"Got service entries. Count: {allServiceEntries.Count}.");

            Logger.Debug($"Getting printer entries from root key: {newRoot.KeyName}.");
            // The printer lists are replaced by the ones this call produces, with the copied file
            // entries passed in alongside the renamed root.
            RegistryUtil.GetPrintersFromRegistry(newRoot, fsEntries, out printerEntries, out printerDriverEntries);
            Logger.Debug($"Printer entries processed. Count: {printerEntries.Count}.");
            Logger.Debug($"Printer driver entries processed. Count: {printerDriverEntries.Count}.");
        }

        /// <summary>
        /// Creates the CAP folder layout, copies every SVROOT volume into it, then reorders the
        /// collected entries; lnkEntries receives the shortcut subset.
        /// </summary>
        private void ProcessFsEntries(VhdBuilder builder, List<MapEntry> allFsEntries, List<MapEntry> lnkEntries, string capDirPath, string svRootDir, string displayName, string mountPoint)
        {
            ZlpDirectoryInfo outputDir = new ZlpDirectoryInfo(_args.OutputPath);
            
            // normalize the output path
            outputDir = outputDir.GetFullPath();
            // GetFullPath above turns a relative OutputPath into an absolute one before the drive
            // and UNC tests below.
            Logger.Info($"Processing file system entries. SVROOT path: {svRootDir}. Output path base: {outputDir.FullName}.");

            // Use C:\Windows\Temp as the target base for UNC and drive-rooted output paths.
            // Elsewhere than on Windows the disk is mounted in the temp folder, which then plays
            // the part of C:\Windows\Temp.
            string targetBasePath = !OperatingSystem.IsWindows() ? Path.GetDirectoryName(mountPoint) : outputDir.FullName.StartsWith("\\\\") || outputDir.FullName.Substring(1,2).Equals(":\\") ? "C:\\Windows\\Temp" : outputDir.FullName;

            // targetBasePath trace: on Windows an OutputPath of D:\out has ":\" at index 1, and
            // \\server\share starts with "\\", so both give C:\Windows\Temp; off Windows it is the
            // parent of the mount point.
            Logger.Info($"VHD mounted at path: {mountPoint}. Starting file processing operation.");
            Logger.Info("VHD builder created. Processing AppVolumes package. Creating Flexapp directories.");

            // These folders are created through the host file system under the mount point, not
            // through the builder.
            Directory.CreateDirectory(capDirPath);
            var volumesDirPath = $"{capDirPath}\\Volumes\\C";
            Directory.CreateDirectory(volumesDirPath);
            Directory.CreateDirectory(capDirPath + "\\Data");
            Directory.CreateDirectory(capDirPath + "\\Volumes");

            // Iterate over the directories in SVROOT and adding them to the VHD;
            string[] volDirs = Directory.GetDirectories(svRootDir);

            // Example: SVROOT\Program Files is copied to <CAP root>\Volumes\C\Program Files.
            foreach (var volDir in volDirs)
            {
                Logger.Debug($"Copying directory: {volDir} to VHD.");

                // First we copy the files
                var targetDir = Path.Combine(volumesDirPath, Path.GetFileName(volDir));
                AddFilesArgs args = new AddFilesArgs() { Builder = builder, CapDirPath = capDirPath, SourceDir = volDir, TargetBasePath = targetBasePath, TargetDir = targetDir };
                allFsEntries.AddRange(AddFilesRecursively(args));
                Logger.Debug($"Directory copied to VHD: {volDir}. Current file system entry count: {allFsEntries.Count}.");
            }

            Logger.Debug($"Final pre-filter file system entry count after processing. Count: {allFsEntries.Count}.");

            // Filter out the lnk files
            Logger.Debug("Scanning for LNK file entries.");
            // The shortcut subset is taken before sorting and tree building, so it keeps the order
            // in which files were found.
            lnkEntries.AddRange(allFsEntries.Where(e => e.orig_path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)));
            Logger.Debug($"LNK file entries found. Count: {lnkEntries.Count()}.");

            // Sort the entries by orig_path length (shortest first)
            // This ensures that we process the parents first
            allFsEntries.Sort((m1, m2) => m1.orig_path.Length.CompareTo(m2.orig_path.Length));
            

            // Now build a tree and iterate over it depth-first to order the manifest
            var rootList = TreeUtil.BuildTreeAndGetRoots(allFsEntries);
            // The list is refilled from the AssociatedObject of each returned node in that order;
            // the earlier sort by orig_path length puts shorter paths first, and List.Sort does
            // not keep the order of equal lengths.
            allFsEntries.Clear();
            allFsEntries.AddRange(rootList.Select(n => n.AssociatedObject).ToList());
            Logger.Debug($"Final post-filter file system entry count after processing. Count: {allFsEntries.Count}.");
        }

        /// <summary>
        /// Copies one source folder, files first and then subfolders depth first; it returns
        /// entries only for items not already on the conversion machine, except spool files, which
        /// always get one.
        /// </summary>
        private List<MapEntry> AddFilesRecursively(AddFilesArgs args)
        {
            var mapEntries = new List<MapEntry>();
            // On Windows this resolves to the System32 spool folder; spool paths below are
            // compared against it case-insensitively.
            var spoolDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool");

            foreach(var file in Directory.GetFiles(args.SourceDir))
            {
                Logger.Debug($"Copying file: {file} to VHD.");
                // Run for each file, so an empty source folder gets no target folder from the
                // builder here.
                args.Builder.CreateDirectory(args.TargetDir);
                var newPath = Path.Combine(args.TargetDir, Path.GetFileName(file));
                var isSpool = false;
                // origPath is the path the file would have on the machine, used for the spool test
                // and compared later for existing files.
                var origPath = RedirectUtil.GetOriginalPath(newPath);

                // Files under the spool folder are moved to the print spooler's driver folder
                // instead of their mirrored location.
                if (origPath.StartsWith(spoolDir, StringComparison.OrdinalIgnoreCase))
                {
                    isSpool = true;
                    Logger.Debug($"Handling spool file: {origPath}.");
                    // The driver folders are asked of the print spooler only when a spool file is
                    // met.
                    var printerDriverDir64 = PrinterUtil.GetDriverDirectory(PrinterUtil.Environment64);
                    var printerDriverDir32 = PrinterUtil.GetDriverDirectory(PrinterUtil.Environment32);
                    // Any "x64" in the lowercased path selects the 64-bit driver folder; every
                    // other spool file goes to the 32-bit one.
                    if (origPath.ToLower().Contains("x64"))
                    {
                        newPath = Path.Combine (printerDriverDir64, Path.GetFileName(file));
                    }
                    else
                    {
                        newPath = Path.Combine(printerDriverDir32, Path.GetFileName(file));
                    }

                    // The driver folder path is mapped back into the CAP tree so the copy still
                    // lands inside the package.
                    newPath = RedirectUtil.GetRedirectPath(args.CapDirPath, newPath);
                    Logger.Debug($"Spool file target path updated to: {newPath}.");
                }
                
                // Copies with overwrite enabled, so a later file with the same target replaces an
                // earlier one.
                args.Builder.CopyFile(file, newPath, true);
                var tempPath = string.Empty;
                // tempPath receives the final target path chosen inside GetMapEntryFromTargetPath.
                var mapEntry = GetMapEntryFromTargetPath(args.TargetBasePath, newPath, ref tempPath);

                // Compare against the target file on the fs
                if (File.Exists(RedirectUtil.GetOriginalPath(tempPath)) && !isSpool)
                {
                    Logger.Debug($"File already exists on conversion system: {tempPath}. Skipping.");
                    // Skip this since it already exists.
                }
                else
                {
                    mapEntries.Add(mapEntry);
                }
            }

            // Recursively process the directories
            foreach (var dir in Directory.GetDirectories(args.SourceDir))
            {
                var newPath = Path.Combine(args.TargetDir, Path.GetFileName(dir));
                // Recursion runs before this folder's own entry is added, so child entries precede
                // their parent here; ProcessFsEntries reorders them afterwards.
                Directory.CreateDirectory(newPath);
                AddFilesArgs newArgs = new AddFilesArgs() { Builder = args.Builder, CapDirPath = args.CapDirPath, SourceDir = dir, TargetBasePath = args.TargetBasePath, TargetDir = newPath };
                mapEntries.AddRange(AddFilesRecursively(newArgs));
                var tempPath = string.Empty;
                // Passing 1u marks the entry as a folder; file entries keep the default kind of 0.
                var mapEntry = GetMapEntryFromTargetPath(args.TargetBasePath, newPath, ref tempPath, 1u);
                var originalPath = RedirectUtil.GetOriginalPath(tempPath);
                // Compare against the target file on the fs
                if (Directory.Exists(originalPath))
                {
                    Logger.Debug($"Directory already exists on conversion system: {originalPath}. Skipping.");
                    // Skip if it exists as a directory on the conversation system already
                }
                else
                {
                    mapEntries.Add(mapEntry);
                }
            }

            return mapEntries;
        }

        /// <summary>
        /// Reads _meta.yml as a list of mappings and sorts each mapping into a volume or an
        /// application by the keys it has.
        /// </summary>
        private AppVolumesMetadata DeserializeMetadata(string metadataFile)
        {
            var data = File.ReadAllText(metadataFile);
            // Deserializing into List<object> gives untyped nodes, so the naming convention set
            // here does not decide which keys are matched below.
            var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
                .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.UnderscoredNamingConvention.Instance)
                .Build();
            var yamlObject = deserializer.Deserialize<List<object>>(data);
            var metadata = new AppVolumesMetadata();

            // The yaml file is a list of dictionaries
            foreach (var item in yamlObject)
            {
                // Items that are not mappings are skipped.
                if (item is Dictionary<object, object> dict)
                {
                    var isVolume = false;
                    var isApplication = false;
                    // Fresh objects per item, so values from one item never leak into the next.
                    VolumeInfo volumeInfo = new VolumeInfo();
                    ApplicationInfo appInfo = new ApplicationInfo();

                    foreach (var key in dict.Keys)
                    {
                        // Non-string keys are skipped; string keys are compared case-sensitively
                        // against the names below.
                        if (key is not string keyString)
                            continue;

                        switch (keyString)
                        {
                            case "VolumeType":
                                isVolume = true;
                                // The as cast yields null for any value that is not a string.
                                volumeInfo.VolumeType = dict[key] as string;
                                break;
                            case "VolumeID":
                                volumeInfo.VolumeID = dict[key] as string;
                                break;
                            case "ApplicationID":
                                isApplication = true;
                                appInfo.ApplicationID = dict[key] as string;
                                break;
                            case "DisplayName":
                                appInfo.DisplayName = dict[key] as string;
                                break;
                            case "DisplayIcon":
                                appInfo.DisplayIcon = dict[key] as string;
                                break;
                            case "DisplayVersion":
                                appInfo.DisplayVersion = dict[key] as string;
                                break;
                            case "InstallLocation":
                                appInfo.InstallLocation = dict[key] as string;
                                break;
                            case "Publisher":
                                appInfo.Publisher = dict[key] as string;
                                break;
                            case "SystemComponent":
                                // Convert.ToInt32 turns "1" into 1 and null into 0; a non-numeric
                                // string throws and aborts the whole import.
                                appInfo.SystemComponent = Convert.ToInt32(dict[key]);
                                break;
                            default:
                                break;
                        }
                    }

                    // An item that carries both VolumeType and ApplicationID is stored only as a
                    // volume.
                    if (isVolume)
                    {
                        metadata.Volumes.Add(volumeInfo);
                    }
                    else if (isApplication)
                    {
                        metadata.Applications.Add(appInfo);
                    }
                }
            }

            Logger.Debug($"Metadata deserialized. Application count: {metadata.Applications.Count}.");
            return metadata;
        }

        /// <summary>
        /// Builds the map entry for one copied file or folder and hands the final target path back
        /// through targetPath.
        /// </summary>
        private MapEntry GetMapEntryFromTargetPath(string targetBasePath, string newTarget, ref string targetPath, uint entryKind = 0)
        {
            targetPath = newTarget;
            Logger.Debug($"Final FS entry path: {targetPath}. Adding entry.");
            // Now that the files have been copied, we need to add the file name and info to a list of MapEntry objects
            // that represent FS entries for the diff disk.
            var targetOrigPath = RedirectUtil.GetOriginalPath(targetPath);
            // The size fields hold whatever GetByteCount reports for each path string.
            var targetOrigPathSize = targetOrigPath.GetByteCount();
            // Remove the C:\Windows\Temp\{package}-1 prefix from the target path in the mapentry, because the URI of 
            // target_path points to the VHD and the driver will know where to redirect it.
            if (targetPath.StartsWith(targetBasePath, StringComparison.OrdinalIgnoreCase))
            {
                // When the prefix matches, stripping it and prepending targetBasePath below gives
                // back the same string, so C:\Windows\Temp\X\a.dll stays C:\Windows\Temp\X\a.dll;
                // when it does not match, targetBasePath is prepended to the whole path.
                targetPath = targetPath.Substring(targetBasePath.Length);
            }

            var fileTarget = targetBasePath + targetPath;
            var fileId = targetOrigPath;
            var fileTargetSize = fileTarget.GetByteCount();
            // ParentId is the parent of the original path, which is how TreeUtil can link each
            // entry to its parent's Id.
            var parentId = RedirectUtil.GetParentPath(targetOrigPath);
            // The caller reads this ref value as the final target path.
            targetPath = fileTarget;
            // link_kind is 1 for every entry built here; only kind tells files (0) from folders
            // (1).
            return new MapEntry
            {
                Id = fileId,
                ParentId = parentId,
                orig_path = targetOrigPath,
                orig_path_size = targetOrigPathSize,
                target_path = fileTarget,
                target_size = fileTargetSize,
                link_kind = 1u,
                kind = entryKind
            };
        }

        /// <summary>
        /// Fills the embedded template from the first application in the metadata and returns the
        /// document, along with the display name and the VHD path derived from them.
        /// </summary>
        private XDocument GetPackageFromMetadata(AppVolumesMetadata metadata, ProcessorArgs args, out string displayName, out string vhdFileName)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelteTia.templateXml.xml");
            var doc = XDocument.Load(stream);
           
            // Grab the top element (Uuid)
            var uuidElem = doc.XPathSelectElement("Package/Uuid")!;
            // A new GUID per run, so converting the same package twice gives two different package
            // Uuids.
            uuidElem.SetValue(Guid.NewGuid().ToString());
            Logger.Debug($"New package UUID: {uuidElem.Value}.");

            // Grab the MountPath element
            var mountPathElem = doc.XPathSelectElement("Package/MountPath")!;
            // MountPath is built from this Uuid, not from the mount point or CAP folder name used
            // in Process.
            mountPathElem.SetValue($"c:\\windows\\temp\\{uuidElem.Value}");

            // Alter Modified - this is the first element in History
            var historyElem = doc.XPathSelectElement("Package/History")!;
            // Descendants() runs in document order, so this is the first element inside History.
            var firstHistory = historyElem.Descendants().FirstOrDefault()!;
            // Escaped colons keep them literal; the result has seven fractional digits and a
            // literal Z, which fits UtcNow.
            firstHistory.SetValue(DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffZ"));

            var appInfo = metadata.Applications.FirstOrDefault();

            // With no applications this throws; Process's catch logs it and rethrows.
            if (appInfo == null)
            {
                throw new Exception("No applications found in metadata.");
            }

            // Set the DisplayName, FilePath, FileName, SizeInGb, DateCreated, DateModified, and query the Icon
            var displayNameElem = doc.XPathSelectElement("Package/DisplayName")!;
            displayNameElem.SetValue(appInfo.DisplayName);
            displayName = appInfo.DisplayName;

            var filePathElem = doc.XPathSelectElement("Package/FilePath")!;
            filePathElem.SetValue($"{args.OutputPath}");

            // The name is the raw DisplayName plus a 14-digit UTC timestamp; this unsanitized form
            // is what FileName holds.
            var fileName = $"{appInfo.DisplayName}_{DateTime.UtcNow.ToString("yyyyMMddHHmmss")}.vhdx";
            var fileNameElem = doc.XPathSelectElement("Package/FileName")!;
            fileNameElem.SetValue(fileName);

            var sep = Path.DirectorySeparatorChar;
            // Both parts are sanitized: with OutputPath /out and safe name App_<stamp>.vhdx the
            // result is /out/App_<stamp>/App_<stamp>.vhdx.
            vhdFileName = $"{args.OutputPath}{sep}{Path.GetFileNameWithoutExtension(FileNameUtil.GetSafeFilename(fileName))}{sep}{FileNameUtil.GetSafeFilename(fileName)}";
       
            var sizeInGbElem = doc.XPathSelectElement("Package/SizeInGb")!;
            sizeInGbElem.SetValue($"{args.VhdSize}");

            var dateCreatedElem = doc.XPathSelectElement("Package/DateCreated")!;
            dateCreatedElem.SetValue(DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffZ"));

            var dateModifiedElem = doc.XPathSelectElement("Package/DateModified")!;
            dateModifiedElem.SetValue(DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffZ"));

            // We'll set this later after we know where the icon source is..
            var iconElem = doc.XPathSelectElement("Package/Icon")!;
            // Stays as the template icon unless Process finds a shortcut and UpdatePackageIcon
            // manages to extract an icon.
            iconElem.SetValue("iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAYAAAAfrhY5AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAP8SURBVFhHtVdbSFRRFL2NUlFSQf5EfUQfQZFEBQUR+RH0oK8+6qfI30CdR5o1WVgR2YOIIpDyQ8geP1Efko8ZHzmTjmaUNEha9k7C0pqQxnK03drn3jveO3PuHR+1YMHMvfvsdc7e++xzrjI97E5T+f/hUNw1axW33wNWKk5fQHH5OgX5Nz8T72DDtv8E2y/PgtMcsEVx18dmHH5ESlGQlMJmmlscpDneACmHmsUz8Q42qi3G8Ngpw1m9SfHUtwoxFjjYANardPkp60IbLT3dAkH/+HO20SYjxrKPScPld8JR1FGElcUdG+j00dZrT2lL2VPxW2ajjm2ICl8Thtt/UgwsaExyGCcEd5Z3UnF1Lyl5dXIbJnwIX/CpebeBq8apChtCLKPLRxsud1Dg9XdyyN4bCV/CJ3xrKhLk124UYbJbsU7kedGJIA3+HKGNVzosQx+n8AnfrJGE7IrZWE27mifJYAnTsKLu/p90P/wltTiort7XLrRMyKvdLypUMsiS+XVUHuqjsT9Em68+wf/UExAarBVHdkm64qoNqdtJMsCKEN9zI0yM0LsIzS5EnXgkdkayBmuxpkB+9RrkMCb2qGyAFZH3JaceUWQ4JiZQWPXKvvIFocFarCngrvOI7iQ1TkFMwP9yUIj/wCRWnQulzL/aCes8qrjTd3PS+daJlRZhxTp8PYOUzqG3Cz9rsaaA2xecdL51YpW81bjodOTc6bIPP2uxpjgSXf5O5dBDuWEqIuyZx5upf+i3Jk3UOxCl+V748xh7voGsxZrTFgfTUOWdfUOatIoDd19Yr35cHJhO2JlYYRBt1oiWtxFKl9kyx8MOTKfgNLa9/6HJqoiOjNGyM4nHrUZzwdlstVRNA+/nHX1IHyO/NNlxbLv+TNr1zFvNosk4Cuop40iTfPY64ZzPdGO169h3C1WPLmgek9hkrNorRPPv9VDmMTzHzcX0jolcO2BT2z2gyZmxq+J58spZw9ReGbKDBdXqfdBLVV1faQFHIBerwDkuJoJ33EzON73XpMz4PTpGK7nbJU6aNUwHC0N2pGLgirOtNIqYhj8PUS62z7qL7bQad7e9lWFqfPVNk0oGXzJEpzMIWx+pDNllAh2srPWT5pLoD3LLk7ED2+woTyg228uEjsRrFHK6ENXc8cG8lexQ2vDOfLhM6BqlI/ECiTwvLglYObdetiaO4dgYldS8FkUY36LwIXxN6AKpI/HqjPzPxApybndRE3LNd7cYwj+MZvJmMEoV7X20/tJjNdSasDp2sldnHUkfDXCqOefLY9b5Nlpe2koZXuwEfi5CjXSxLY+Z8keDDqvPpQI+iCDKxKcTP1M717/6XDJD8qGIk4k5pQ9FRfkLvdjtb3KS1JQAAAAASUVORK5CYII=");

            return doc;
        }

        /// <summary>
        /// Replaces the Icon element with base64 icon bytes taken from the given file path; every
        /// failure is logged and the existing value is kept.
        /// </summary>
        private void UpdatePackageIcon(XDocument packageDoc, string icoFilePath)
        {
            var iconElem = packageDoc.XPathSelectElement("Package/Icon");

            if (iconElem is null)
            {
                Logger.Warn("Failed to find icon element in package.xml. Skipping icon update.");
                return;
            }
            
            // Exceptions are logged, not rethrown, so an icon failure never aborts the import.
            try
            {
                // Extract the icon bytes
                var iconBytes = IconExtractor.ExtractIconAsBytes(icoFilePath);

                if (iconBytes is null)
                {
                    Logger.Warn($"Failed to extract icon bytes from {icoFilePath}. Skipping icon update.");
                    return;
                }

                // Encode the icon as a base64 string and update the package.xml
                var iconBase64 = Convert.ToBase64String(iconBytes);
                iconElem.SetValue(iconBase64);
            }
            catch (Exception ex)
            {
                Logger.Error($"Error updating package icon: {ex.Message}");
            }
        }
}

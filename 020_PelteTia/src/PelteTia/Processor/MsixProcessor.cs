using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using PelteTia.Extensions;
using PelteTia.Util;
using Registry;
using Registry.Abstractions;
using VirtFsService.Extensions;
using StringExtensions = VirtFsService.Extensions.StringExtensions;
using log4net;
using ZetaLongPaths;
using System.Xml;
using VirtFsService.CapSupport;
using static VirtFsService.CapSupport.CapFileStream;

namespace PelteTia.Processor
{
    public class MsixProcessor : IProcessor
    {
        private const string LwDefaultIcon =
            "iVBORw0KGgoAAAANSUhEUgAAAB8AAAAfCAYAAAAfrhY5AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAP8SURBVFhHtVdbSFRRFL2NUlFSQf5EfUQfQZFEBQUR+RH0oK8+6qfI30CdR5o1WVgR2YOIIpDyQ8geP1Efko8ZHzmTjmaUNEha9k7C0pqQxnK03drn3jveO3PuHR+1YMHMvfvsdc7e++xzrjI97E5T+f/hUNw1axW33wNWKk5fQHH5OgX5Nz8T72DDtv8E2y/PgtMcsEVx18dmHH5ESlGQlMJmmlscpDneACmHmsUz8Q42qi3G8Ngpw1m9SfHUtwoxFjjYANardPkp60IbLT3dAkH/+HO20SYjxrKPScPld8JR1FGElcUdG+j00dZrT2lL2VPxW2ajjm2ICl8Thtt/UgwsaExyGCcEd5Z3UnF1Lyl5dXIbJnwIX/CpebeBq8apChtCLKPLRxsud1Dg9XdyyN4bCV/CJ3xrKhLk124UYbJbsU7kedGJIA3+HKGNVzosQx+n8AnfrJGE7IrZWE27mifJYAnTsKLu/p90P/wltTiort7XLrRMyKvdLypUMsiS+XVUHuqjsT9Em68+wf/UExAarBVHdkm64qoNqdtJMsCKEN9zI0yM0LsIzS5EnXgkdkayBmuxpkB+9RrkMCb2qGyAFZH3JaceUWQ4JiZQWPXKvvIFocFarCngrvOI7iQ1TkFMwP9yUIj/wCRWnQulzL/aCes8qrjTd3PS+daJlRZhxTp8PYOUzqG3Cz9rsaaA2xecdL51YpW81bjodOTc6bIPP2uxpjgSXf5O5dBDuWEqIuyZx5upf+i3Jk3UOxCl+V748xh7voGsxZrTFgfTUOWdfUOatIoDd19Yr35cHJhO2JlYYRBt1oiWtxFKl9kyx8MOTKfgNLa9/6HJqoiOjNGyM4nHrUZzwdlstVRNA+/nHX1IHyO/NNlxbLv+TNr1zFvNosk4Cuop40iTfPY64ZzPdGO169h3C1WPLmgek9hkrNorRPPv9VDmMTzHzcX0jolcO2BT2z2gyZmxq+J58spZw9ReGbKDBdXqfdBLVV1faQFHIBerwDkuJoJ33EzON73XpMz4PTpGK7nbJU6aNUwHC0N2pGLgirOtNIqYhj8PUS62z7qL7bQad7e9lWFqfPVNk0oGXzJEpzMIWx+pDNllAh2srPWT5pLoD3LLk7ED2+woTyg228uEjsRrFHK6ENXc8cG8lexQ2vDOfLhM6BqlI/ECiTwvLglYObdetiaO4dgYldS8FkUY36LwIXxN6AKpI/HqjPzPxApybndRE3LNd7cYwj+MZvJmMEoV7X20/tJjNdSasDp2sldnHUkfDXCqOefLY9b5Nlpe2koZXuwEfi5CjXSxLY+Z8keDDqvPpQI+iCDKxKcTP1M717/6XDJD8qGIk4k5pQ9FRfkLvdjtb3KS1JQAAAAASUVORK5CYII=";

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly ProcessorArgs _args;

        private bool _isAppv5X;

        private string _rootDirTarget;

        private List<(string oldValue, string newValue)> RegReplacements =
            new List<(string oldValue, string newValue)>();

        private Regex AppVVariableRegex = new Regex(@"\[\{(.*)\}\]", RegexOptions.Compiled);

        public class Node
        {
            /// <summary>
            /// Map entry FS entry. Contains object type and source/target paths for the object.
            /// </summary>
            public MapEntry AssociatedObject { get; set; }

            /// <summary>
            /// Parent node.
            /// </summary>
            public Node Parent { get; set; }

            /// <summary>
            /// Path within hierarchy.
            /// </summary>
            public string Path { get; set; }

            /// <summary>
            /// Children nodes of the current node.
            /// </summary>
            public List<Node> Children = new List<Node>();
        }

        public MsixProcessor(ProcessorArgs args)
        {
            _args = args;
        }

        /// <summary>
        /// Returns a Multi-string from a byte array.
        /// </summary>
        /// <param name="inputBytes">The byte array.</param>
        public static string[] ToMultiString(byte[] inputBytes)
        {
            // A null or empty input gives an empty array rather than an array holding one empty
            // string.
            if (inputBytes == null || inputBytes.Length == 0)
            {
                Logger.Debug("Empty byte array passed to 'ToMultiString' conversion method.");
                return new string[] { };
            }

            var stringArray = new List<string>();
            var currentString = new StringBuilder();
            // The data is UTF-16, so each character takes two bytes and the index steps by two.
            // Every '\0' closes a part, so "a\0\0" yields "a" and "".
            for (var i = 0; i < inputBytes.Length; ++i, ++i)
            {
                var currentChar = BitConverter.ToChar(inputBytes, i);
                if (currentChar == '\0')
                {
                    stringArray.Add(currentString.ToString());
                    currentString.Clear();
                    continue;
                }

                currentString.Append(currentChar);
            }

            // A trailing part without a closing '\0' is kept, but only if it is non-empty and not
            // already present as an earlier part.
            if (!string.IsNullOrEmpty(currentString.ToString()) && !stringArray.Contains(currentString.ToString()))
            {
                stringArray.Add(currentString.ToString());
            }
            return stringArray.ToArray();
        }

        /// <summary>
        /// Builds a lightweight MapEntry object based upon the passed in child MapEntry
        /// </summary>
        /// <param name="childEntry">The child entry to generate the parent from.</param>
        public MapEntry BuildParentEntry(MapEntry childEntry)
        {
            MapEntry mapEntry = new MapEntry();
            // A synthesised parent takes the child's ParentId as its own Id and path. Its target
            // is the parent of the child's target. Kind 1 marks it as a directory.
            mapEntry.Id = childEntry.ParentId;
            mapEntry.ParentId = RedirectUtil.GetParentPath(mapEntry.Id);
            mapEntry.orig_path = mapEntry.Id;
            mapEntry.target_path = RedirectUtil.GetParentPath(childEntry.target_path);
            mapEntry.kind = 1;
            mapEntry.link_kind = 1;
            mapEntry.orig_path_size = mapEntry.orig_path.GetByteCount();
            mapEntry.target_size = mapEntry.target_path.GetByteCount();
            return mapEntry;
        }

        /// <summary>
        /// Determines whether or not the this processor can process the provided input file.
        /// </summary>
        /// <param name="inputPath">The input path.</param>
        public bool CanProcess(string inputPath)
        {
            if (!inputPath.EndsWith(".msix", StringComparison.OrdinalIgnoreCase) &&
                !inputPath.EndsWith(".appv", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Creates a package XDocument based on the input manifest and out adds the package name and disk names.
        /// </summary>
        /// <param name="manifestDoc">The source manifest</param>
        /// <param name="args">The input processor args.</param>
        /// <param name="displayName">The "Display name" from the manifest.</param>
        /// <param name="vhdFileName">The VHD filename</param>
        public XDocument GetPackageFromManifest(XDocument manifestDoc, ProcessorArgs args, out string displayName, out string vhdFileName)
        {
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelteTia.templateXml.xml"))
            {
                XDocument packageTemplate = XDocument.Load(manifestResourceStream);
                
                // Generate a new package UUID.
                var uuidElem = packageTemplate.XPathSelectElement("Package/Uuid");
                uuidElem.SetValue(Guid.NewGuid().ToString()); 
                Logger.Debug("New package UUID: " + uuidElem.Value + ".");

                // Set the mount path based upon the UUID value.
                packageTemplate.XPathSelectElement("Package/MountPath").SetValue(@"c:\windows\temp\" + uuidElem.Value);

                // Set the date created and date modified.
                packageTemplate.XPathSelectElement("Package/History").Descendants().FirstOrDefault()
                    .SetValue(DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffZ"));
                
                // Add Namespace to manifest 
                XmlNamespaceManager nsMgr = new XmlNamespaceManager(manifestDoc.CreateReader().NameTable);
                // The manifest namespace depends on _isAppv5X, so Process must set that flag
                // before calling this method. Otherwise the DisplayName lookup would fail for one
                // of the two package kinds.
                string nsToAdd = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
                if (_isAppv5X)
                {
                    nsToAdd = "http://schemas.microsoft.com/appx/2010/manifest";
                }
                nsMgr.AddNamespace("ns", nsToAdd);
                
                // Insert package name from template.
                
                string packageDisplayName =
                    manifestDoc.XPathSelectElement("./ns:Package/ns:Properties/ns:DisplayName", nsMgr).Value;
                packageTemplate.XPathSelectElement("Package/DisplayName").SetValue(packageDisplayName);
                displayName = packageDisplayName;

                // Set the FilePath.
                packageTemplate.XPathSelectElement("Package/FilePath").SetValue(args.OutputPath);

                // Set the VHD name from the package name and the current time.
                string vhdName = packageDisplayName + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".vhdx";
                packageTemplate.XPathSelectElement("Package/FileName").SetValue(vhdName);
                
                // The VHD is placed within its own directory under the output directory.
                var vhdDirName = Path.GetFileNameWithoutExtension(GetSafeFilename(vhdName));
                var separator = Path.DirectorySeparatorChar;
                vhdFileName = string.Format("{0}{1}{2}{3}{4}", args.OutputPath, separator, vhdDirName, separator,
                    GetSafeFilename(vhdName));

                // Set the size of the VHD disk.
                packageTemplate.XPathSelectElement("Package/SizeInGb")
                    .SetValue($@"{args.VhdSize}");
                
                // Set create and modified datetime and icon for package
                packageTemplate.XPathSelectElement("Package/DateCreated")
                    .SetValue(DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffZ"));
                packageTemplate.XPathSelectElement("Package/DateModified")
                    .SetValue(DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffZ"));
                packageTemplate.XPathSelectElement("Package/Icon").SetValue(MsixProcessor.LwDefaultIcon);
                
                // Additional processing for App-V entries
                if (_isAppv5X)
                {
                    nsMgr.AddNamespace("appv", "http://schemas.microsoft.com/appv/2010/manifest");
                    var appPathString = manifestDoc.XPathSelectElement("./ns:Package/appv:Extensions/appv:Extension[@Category='AppV.AppPath']/appv:AppPath/appv:ApplicationPath", nsMgr)?.Value;
                    if (!string.IsNullOrEmpty(appPathString))
                    {
                        // Only the directory of the application path is kept, and its root is
                        // stripped. The greedy pattern turns "[{ProgramFilesX86}]\App" into
                        // "VFS\ProgramFilesX86\App", and ReplaceFsPaths then maps that onto the
                        // configured folder names.
                        appPathString = OperatingSystem.IsWindows() ? Path.GetDirectoryName(appPathString) : RedirectUtil.GetParentPath(appPathString);
                        appPathString = appPathString.Substring((OperatingSystem.IsWindows() ? Path.GetPathRoot(appPathString) : RedirectUtil.GetPathRoot(appPathString)).Length);
                        appPathString = Regex.Replace(appPathString, @"\[\{(.*)\}\]", @"VFS\$1");
                        _rootDirTarget = ReplaceFsPaths(new StringBuilder(appPathString)).ToString();
                        Logger.Debug($"Resolved App-V application path to be: {_rootDirTarget}.");
                    }
                }

                return packageTemplate;
            }
        }

        public List<ServiceEntry> GetServiceEntries(RegistryKey serviceKey)
        {
            var serviceEntries = new List<ServiceEntry>();
            if (serviceKey == null)
            {
                return serviceEntries;
            }

            // A failure while reading one service is logged and only that service is skipped. The
            // rest are still collected.
            foreach (var sub in serviceKey.SubKeys)
            {
                try
                {
                    Logger.Debug($"Getting entry for service: {sub.KeyName}");

                    var serviceEntry = new ServiceEntry();

                    // Begin service entry population.'
                    Logger.Debug("Filling service type.");
                    // Missing numeric values default to 0.
                    serviceEntry.service_type = Convert.ToUInt32(this.TryGetValue(sub, "Type") ?? 0);

                    Logger.Debug("Filling start type.");
                    serviceEntry.start_type = Convert.ToUInt32(this.TryGetValue(sub, "Start") ?? 0);

                    Logger.Debug("Filling error control.");
                    serviceEntry.error_control = Convert.ToUInt32(this.TryGetValue(sub, "ErrorControl") ?? 0);

                    // Service Name
                    serviceEntry.service_name = sub.KeyName;
                    // Every size field is the UTF-16 byte count, for example 2 bytes per character
                    // for "Svc" giving 6.
                    serviceEntry.service_name_size =
                        Convert.ToUInt32(Encoding.Unicode.GetByteCount(serviceEntry.service_name));

                    Logger.Debug("Filling display name.");
                    serviceEntry.display_name = (string)(this.TryGetValue(sub, "DisplayName") ?? string.Empty);
                    serviceEntry.display_name_size =
                        Convert.ToUInt32(Encoding.Unicode.GetByteCount(serviceEntry.display_name));

                    Logger.Debug("Filling image path.");
                    serviceEntry.binary_path = (string)(this.TryGetValue(sub, "ImagePath") ?? string.Empty);
                    // A service without an ImagePath is skipped and never reaches the CAP file.
                    if (string.IsNullOrEmpty(serviceEntry.binary_path))
                    {
                        Logger.Debug($"Located invalid service entry: {sub.KeyName}. Skipping.");
                        continue;
                    }

                    Logger.Debug($"Image path: {serviceEntry.binary_path}");
                    serviceEntry.binary_path_size =
                        Convert.ToUInt32(Encoding.Unicode.GetByteCount(serviceEntry.binary_path));

                    Logger.Debug("Filling load order group.");
                    serviceEntry.load_order_group = (string)(this.TryGetValue(sub, "Group") ?? string.Empty);
                    serviceEntry.load_order_group_size =
                        Convert.ToUInt32(Encoding.Unicode.GetByteCount(serviceEntry.load_order_group));

                    // Dependencies
                    Logger.Debug("Filling dependencies.");
                    var dependencies = sub.Values.FirstOrDefault(v => v.ValueName.Equals("DependOnService", StringComparison.OrdinalIgnoreCase))?.ValueDataRaw;
                    if (dependencies != null)
                    {
                        // The raw REG_MULTI_SZ data holds the names, each ended by '\0'.
                        serviceEntry.dependencies = StringArrayToMultiString(Encoding.Unicode.GetString(dependencies).Split('\0', StringSplitOptions.RemoveEmptyEntries));
                        serviceEntry.dependencies_size =
                            Convert.ToUInt32(Encoding.Unicode.GetByteCount(serviceEntry.dependencies));
                    }

                    Logger.Debug("Filling object name.");
                    serviceEntry.service_start_name = (string)(this.TryGetValue(sub, "ObjectName") ?? string.Empty);
                    serviceEntry.service_start_name_size =
                        Convert.ToUInt32(Encoding.Unicode.GetByteCount(serviceEntry.service_start_name));

                    // 0 size on password.
                    serviceEntry.password_size = 0;

                    serviceEntries.Add(serviceEntry);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Failed to fill service entry data for service: {sub.KeyName}. Error: {ex.Message}");
                }
            }

            return serviceEntries;
        }

        /// <summary>
        /// Processes the MSIX or App-V package.
        /// </summary>
        public void Process()
        {
            var sw = new Stopwatch();
            sw.Start();

            using (ZipArchive archive = ZipFile.OpenRead(_args.InputPath))
            {
                //Check if package is App-V
                if (_args.InputPath.EndsWith(".appv", StringComparison.OrdinalIgnoreCase))
                {
                    // This flag must be set before GetPackageFromManifest runs. That method uses
                    // it to choose the manifest namespace and to resolve the App-V application
                    // path.
                    _isAppv5X = true;
                }

                // The set of registry entries to put into the CAP file.
                var registryEntries = new List<RegistryEntry>();
                var mapEntries = new List<MapEntry>();
                var serviceEntries = new List<ServiceEntry>();
                Logger.Info("Locating and extracting manifest from MSIX/APPV file.");
                
                // Get manifest / inject package details using template XML. 
                var manifestDoc = XDocument.Load(archive.GetEntry("AppxManifest.xml").Open());
                var package = GetPackageFromManifest(manifestDoc, _args, out var packageDisplayName,
                    out var vhdFileName);

                // We create the parent directory of the VHD.
                var vhdParentDir = RedirectUtil.GetParentPath(vhdFileName);

                // Determine what our root directory is going to be for the filesystem portion of the package.
                if (string.IsNullOrEmpty(_rootDirTarget))
                {
                    _rootDirTarget = @"ProgramData\" + packageDisplayName;
                }
                
                // Create a directory to store the package.
                Logger.Info($"Creating package output directory: {vhdParentDir}.");
                Directory.CreateDirectory(vhdParentDir);
                
                Logger.Info($"Opening VHD at path: {vhdFileName} in order to write output.");
                // VhdSize is written to SizeInGb in the package XML, and it is scaled by 1024 for
                // this call. If creation or mounting fails, the import returns early and writes no
                // package XML.
                if (!VhdUtil.CreateVhdAlt(GetSafeFilename(packageDisplayName), vhdFileName, _args.VhdSize * 1024))
                {
                    Logger.Error("Failed to create VHD. Unable to proceed with import.");
                    return;
                }

                // Mount the VHD so that it can be written to.
                var vhdMountPath = OperatingSystem.IsWindows()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), $@"TEMP\{Guid.NewGuid()}")
                    : Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                if (!VhdUtil.MountVhd(vhdFileName, vhdMountPath))
                {
                    Logger.Error("Failed to mount VHD. Unable to proceed with import.");
                    return;
                }
                
                using (var vhdWriter = new VhdBuilder(vhdFileName))
                {

                    // The container directory name joins a UTC timestamp, the sanitised display
                    // name and a "-1" suffix. The C volume, Data and Volumes directories are
                    // created beneath it.
                    var containerPath = Path.Combine(vhdMountPath,
                        $@"{DateTime.UtcNow:yyyy-MM-ddUTCHH-mm-ss-fff}-{GetSafeFilename(packageDisplayName)}-1");

                    // Create the parent directory structure.
                    Directory.CreateDirectory(containerPath);

                    // Create the C directory structure.
                    var rootLetterMountPath = $@"{containerPath}\Volumes\C";
                    Directory.CreateDirectory(rootLetterMountPath);
                    Directory.CreateDirectory($@"{containerPath}\Data");
                    Directory.CreateDirectory($@"{containerPath}\Volumes");

                    // Get the registry entries from the Registry.dat file.
                    Logger.Info("Parsing hive entry 'Registry.dat'");
                    var systemRegistryEntry = archive.GetEntry("Registry.dat");
                    if (systemRegistryEntry != null)
                    {
                        RegistryHive systemRegistryHive = new RegistryHive(GetEntryBytes(systemRegistryEntry), string.Empty);
                        systemRegistryHive.ParseHive();

                        var baseKeyPath = @"ROOT\REGISTRY\Machine";
                        var servicesKeyPath = @"ROOT\Registry\Machine\System\CurrentControlSet\Services";

                        // App-V hives have a root key with a different name, so the fixed "ROOT"
                        // prefix used for MSIX is replaced by the hive's actual root key name.
                        if (_isAppv5X)
                        {
                            baseKeyPath = $@"{systemRegistryHive.Root.KeyName}\REGISTRY\Machine";
                            servicesKeyPath =
                                $@"{systemRegistryHive.Root.KeyName}\Registry\Machine\System\CurrentControlSet\Services";
                        }

                        var machineKey = systemRegistryHive.GetKey(baseKeyPath);
                        Logger.Info("Got entries from 'Registry.dat'");
                        registryEntries.AddRange(this.GetRegEntriesFromKey(machineKey));

                        // Process app-V registry entries
                        if (_isAppv5X)
                        {
                            // Process user key entries
                            var baseUserKeyPath = $@"{systemRegistryHive.Root.KeyName}\REGISTRY\USER";
                            
                            var userKey = systemRegistryHive.GetKey(baseUserKeyPath);
                            
                            // An App-V hive may have no USER branch, in which case only machine
                            // entries are taken from Registry.dat.
                            if (userKey != null)
                            {
                                registryEntries.AddRange(this.GetRegEntriesFromKey(userKey));
                            }
                        }
                        
                        Logger.Debug("Harvesting service entries from registry hive.");
                        var serviceKey = systemRegistryHive.GetKey(servicesKeyPath);
                        serviceEntries = this.GetServiceEntries(serviceKey);
                        Logger.Debug($"Service harvesting complete. Found: {serviceEntries.Count} service(s).");
                    }

                    // Get the registry entries from the User.dat file.
                    Logger.Info("Parsing hive entry 'User.dat'");
                    var userRegistryEntry = archive.GetEntry("User.dat");
                    if (userRegistryEntry != null)
                    {
                        RegistryHive userRegistryHive = new RegistryHive(GetEntryBytes(userRegistryEntry), string.Empty);
                        userRegistryHive.ParseHive();

                        var userKey = userRegistryHive.GetKey("ROOT");
                        registryEntries.AddRange(this.GetRegEntriesFromKey(userKey, userKey: true));
                    }

                    // Get the registry entries from the UserClasses.dat file.
                    Logger.Info("Parsing hive entry 'UserClasses.dat'");
                    var userClassesRegistryEntry = archive.GetEntry("UserClasses.dat");
                    if (userClassesRegistryEntry != null)
                    {
                        RegistryHive userClassesHive = new RegistryHive(GetEntryBytes(userClassesRegistryEntry), string.Empty);
                        userClassesHive.ParseHive();

                        var userClassesKey = userClassesHive.GetKey("ROOT");
                        registryEntries.AddRange(this.GetRegEntriesFromKey(userClassesKey, userClassesKey: true));
                    }

                    Logger.Info($"Registry processing complete. Total number of entries: {registryEntries.Count}.");

                    // Populate MapEntry base objects from the entries within the MSIX (VFS + ROOT).
                    var mapMapEntries = new Dictionary<string, string>();

                    // We can't write to Program Files directly, it will cause an exception the moment we try. So, ignore all writes to program files
                    // using resourceMonitor.
                    // Elsewhere than on Windows the disk is mounted in the temp folder, which then
                    // plays the part of C:\Windows\Temp.
                    var targetBasePath = !OperatingSystem.IsWindows()
                        ? Path.GetDirectoryName(vhdMountPath)
                        : _args.OutputPath.StartsWith(@"\\") || _args.OutputPath.Substring(1, 2).Equals(@":\")
                        ? @"C:\Windows\Temp"
                        : _args.OutputPath;
                    foreach (var entry in archive.Entries)
                    {
                        var fullName = entry.FullName;
                        // The name is unescaped before the check, because zip names may carry
                        // %-encoded segments. Rejecting "..", "..." and similar segments here
                        // keeps GetMapEntryFromTargetPath from throwing, since nothing in this
                        // loop catches that throw and it would abort the import.
                        if (ContainsParentSegment(Uri.UnescapeDataString(fullName)))
                        {
                            Logger.Warn($"Skipping package entry with a path outside of the package root: {entry.FullName}.");
                            continue;
                        }

                        MapEntry mapEntry = new MapEntry();

                        // 1. Filter out the outside of VFS directory, will be written to the $PACKAGEROOT_REDIRECT directory.
                        if (fullName.StartsWith("ROOT/", StringComparison.OrdinalIgnoreCase))
                        {
                            // Five is the length of "ROOT/". For example
                            // "ROOT/VFS/ProgramFilesX64/App/a.dll" continues as
                            // "VFS/ProgramFilesX64/App/a.dll".
                            fullName = fullName.Substring(5);
                            // Only App-V packages redirect files under ROOT that sit outside VFS,
                            // placing them under _rootDirTarget. For MSIX such files get no map
                            // entry and are not written. fullName is rewritten by ref to the full
                            // target path, so the VFS check below no longer matches it.
                            if (!fullName.StartsWith("VFS") && this._isAppv5X)
                            {
                                Logger.Debug("Detected outside of VFS entry. Replacement will be: " + this._rootDirTarget);
                                mapEntry = this.GetMapEntryFromTargetPath(targetBasePath, rootLetterMountPath + "\\" + this._rootDirTarget, ref fullName);
                                mapEntries.Add(mapEntry);
                            }
                        }

                        // 2. Filter out the VFS directory
                        if (fullName.StartsWith("VFS"))
                        {
                            Logger.Debug("Located FS entry: " + entry.FullName + " in source package.");
                            // This is our FS entity, place its entry in the map.
                            mapEntry = this.GetMapEntryFromTargetPath(targetBasePath, rootLetterMountPath, ref fullName);
                            mapEntries.Add(mapEntry);
                        }
                        
                        // If the source path is valid building out the directory structure.
                        if (!string.IsNullOrEmpty(mapEntry.orig_path))
                        {
                            // Build out the source entries for each of our map entries.
                            if (!mapMapEntries.TryGetValue(mapEntry.ParentId, out string parent))
                            {
                                {
                                    MapEntry currEntry = mapEntry;
                                    while (!string.IsNullOrEmpty(RedirectUtil.GetParentPath(currEntry.orig_path)))
                                    {
                                        if (mapMapEntries.ContainsKey(currEntry.ParentId))
                                        {
                                            break;
                                        }

                                        mapMapEntries.Add(currEntry.ParentId, string.Empty);
                                        var parentEntry = BuildParentEntry(currEntry);
                                        mapEntries.Add(parentEntry);
                                        currEntry = parentEntry;
                                    }
                                }
                            }

                            try
                            {
                                // Write the containment structure (simulate what the agent does at file I/O time on a VHD).
                                Logger.Debug("Writing file to VHD.");
                                var zPath = new ZlpDirectoryInfo(RedirectUtil.GetParentPath(fullName));
                                zPath.Create();
                                // At this point fullName holds the rewritten target path, because
                                // GetMapEntryFromTargetPath changed it by ref. The file is stored
                                // in the image at that location. A failure for one file is logged
                                // and the import goes on.
                                vhdWriter.AddFile(GetEntryBytes(entry), fullName);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error($"Failed to add file: {fullName}. Error: {ex}");
                            }
                        }
                    }

                    // We do this quite literally AFTER we perform all of the VHD user writes and map entry processing.
                    // Why? We don't know what the drive letter will be until _AFTER_ we finish the import. This will be dependent
                    // upon the caller. For local writes, it'll be 'C:\'.
                    // For this purpose, we need to simulate mounting this VHD, and if no drive letter is specified to us
                    // externally, we use C:\. We do this to 'simulate' what would happen normally at I/O time. It's a bit cumbersome,
                    // but ensures that our VHD contents and CAP information are aligned to some degree. Furthermore, we perform the
                    // 'multi-part' switchout at this point as well.
                    mapEntries = this.ProcessFsEntries(mapEntries, out var driveLetter);
                    
                    // Replace any environment variables in reg entries and append to RegReplacements collection since we still need the current environment variables psd entries.
                    foreach (KeyValuePair<string, string> replacement in _args.RegReplacementPaths)
                    {
                        // RegReplacements is filled here and nowhere else. ReplaceRegVariables,
                        // and through it GetShortcuts and GetShortcutList, only substitute values
                        // once this loop has run.
                        RegReplacements.Add((replacement.Key, replacement.Value.Replace("{rootDriveLetter}", driveLetter)));
                    }
                    
                    // We do this at basically the LAST hoorah, yet again, for the same reason as discussed above.
                    // We do them serially because it's only twenty-ish entries maximum.
                    // Replace all of the MSIX/App-V registry ctx variables with the actual values needed for the system.
                    var tmpSvc = new List<ServiceEntry>();
                    for(int i=0; i<serviceEntries.Count; i++)
                    {
                        ServiceEntry s = serviceEntries[i];
                        if (!string.IsNullOrEmpty(s.binary_path))
                        {
                            s.binary_path = ReplaceRegVariables(s.binary_path);
                            s.binary_path_size = Convert.ToUInt32(s.binary_path.GetByteCount());
                            tmpSvc.Add(s);
                        }
                    }

                    // Replace all of the MSIX/App-V ctx variables with the actual values needed for the system.
                    var tmpReg = new List<RegistryEntry>();
                    for (int i = 0; i < registryEntries.Count; i++)
                    {
                        RegistryEntry re = registryEntries[i];
                        if (!string.IsNullOrEmpty(re.key_name))
                        {
                            re.key_name = ReplaceRegVariables(re.key_name);
                            re.key_name_size = Convert.ToUInt32(re.key_name.GetByteCount());
                        }

                        // A registry value with zero data size is never added to tmpReg, so it is
                        // left out of the CAP file. The same holds for services with no binary
                        // path in the loop above.
                        if (re.data_size != 0)
                        {
                            if (re.data_type == 1 || re.data_type == 2) //string and expanded string
                            {
                                string reString = Encoding.Unicode.GetString(re.data);
                                reString = ReplaceRegVariables(reString);
                                re.data = StringExtensions.GetBytes(reString);
                                re.data_size = reString.GetByteCount();
                            }

                            if (re.data_type == 7) //multistring
                            {
                                // A REG_MULTI_SZ value is split into its parts, each part is
                                // substituted, and the parts are rejoined. This way a replacement
                                // can never swallow or produce a separator between parts.
                                var stringArray = ToMultiString(re.data);
                                for (int j = 0; j < stringArray.Length; j++)
                                {
                                    string str = stringArray[j];
                                    stringArray[j] = ReplaceRegVariables(str);
                                }
                                re.data = StringArrayToMultiString(stringArray).GetBytes();
                                // The size is taken from the re-encoded bytes, because a
                                // substitution can change the length of each part.
                                re.data_size = (ulong) re.data.Length;
                            }

                            tmpReg.Add(re);
                        }
                    }
                    
                    // Write out link files since makecab doesnt support symlink interpretation
                    if (_isAppv5X)
                    {
                        var shortcuts = GetShortcuts(_args, RegReplacements);
                                
                        foreach (var link in shortcuts)
                        {
                            //Open link file
                            //Set link flag bits 00110110b in byte 23
                            //Write to VHD and add map entry
                            var linkPath = link.Item1;
                            var parsedLink = link.Item2;
                            if (ContainsParentSegment(Uri.UnescapeDataString(parsedLink.Location ?? string.Empty)))
                            {
                                Logger.Warn($"Skipping shortcut with a location outside of the volume root: {parsedLink.Location}.");
                                continue;
                            }

                            using (var fs = File.Open(linkPath, FileMode.Open, FileAccess.ReadWrite))
                            {
                                var b = new byte[fs.Length];
                                fs.Read(b, 0, (int)b.Length);
                                //Overwrite byte 23
                                //23: Bits in the LinkFlags DWORD indicating whether
                                //    certain structures are present or not.
                                b[22] = (byte)(b[22] | 0b00110110);
                                
                                string targetVhdPath = parsedLink.Location.Substring((OperatingSystem.IsWindows() ? Path.GetPathRoot(parsedLink.Location) : RedirectUtil.GetPathRoot(parsedLink.Location)).Length);
                                var mapEntry = GetMapEntryFromTargetPath(targetBasePath, rootLetterMountPath, ref targetVhdPath);
                                Directory.CreateDirectory(RedirectUtil.GetParentPath(targetVhdPath));
                                vhdWriter.AddFile(b, targetVhdPath);
                                mapEntries.Add(mapEntry);
                            }
                        }
                    }
                    
                    // Shortcut entries are gathered from the full map. This covers both packaged
                    // .lnk files and the ones just built from the user configuration.
                    var linkMapEntries = mapEntries.Where(x => x.orig_path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)).ToList();
                    
                    // This handles the edge-case scenario where some applications have a shortcut with a non-existent
                    // 'parent folder' in their start menu. This doesn't appear to be "harmful" if it doesn't exist, so the
                    // LNK entry is replaced by an entry for the missing directory.
                    var directoryCreator = new Dictionary<string, MapEntry>(StringComparer.OrdinalIgnoreCase);
                    Logger.Debug($@"Processing {linkMapEntries.Count} LNK entries.");
                    foreach (var xmlEntry in linkMapEntries)
                    {
                        var currParentSrc = RedirectUtil.GetParentPath(xmlEntry.orig_path);
                        var currParentTarget = RedirectUtil.GetParentPath(xmlEntry.target_path);
                        // The walk climbs while the directory exists and the path is longer than
                        // three characters, so it stops at a root such as "C:\". The first missing
                        // ancestor found on the real system decides what happens next.
                        while (Directory.Exists(currParentSrc) && currParentSrc.Length > 3)
                        {
                            currParentSrc = RedirectUtil.GetParentPath(currParentSrc);
                            currParentTarget = RedirectUtil.GetParentPath(currParentTarget);
                        }

                        // A missing ancestor turns the LNK entry into a directory entry for that
                        // ancestor. The directory entry is added only once per ancestor, ignoring
                        // case. Later shortcuts under the same missing folder keep their own LNK
                        // entries. Shortcuts whose whole parent chain exists are left unchanged.
                        if (!Directory.Exists(currParentSrc) && !directoryCreator.ContainsKey(currParentSrc))
                        {
                            Logger.Debug($@"Parent directory {currParentSrc} does not exist on the system. Replacing LNK entry with directory entry.");
                            mapEntries.Remove(xmlEntry);
                            MapEntry guaranteedNonExistentInternal = new MapEntry
                            {
                                orig_path = currParentSrc,
                                target_path = currParentTarget,
                                kind = 1,
                                link_kind = 1,
                                orig_path_size = currParentSrc.GetByteCount(),
                                target_size = currParentTarget.GetByteCount()
                            };
                            Logger.Debug($@"Adding updated LNK directory entry: {guaranteedNonExistentInternal.orig_path} -> {guaranteedNonExistentInternal.target_path}");
                            mapEntries.Add(guaranteedNonExistentInternal);
                            directoryCreator.Add(currParentSrc, guaranteedNonExistentInternal);
                        }
                    }
                    
                    // The filtered lists replace the originals only now, so the CAP file gets the
                    // substituted services and registry values.
                    serviceEntries = tmpSvc;
                    registryEntries = tmpReg;
                    
                    // Build out the CAP file and write it to the disk image.
                    var capStream = GetCapStream(mapEntries, registryEntries, serviceEntries);
                    vhdWriter.AddFile(capStream, $@"{containerPath}\Data\appinstall.cap");
                    
                    // Get the current actual size of the VHD in bytes.
                    Logger.Debug($"Getting VHD: {vhdFileName} current size to input into package.xml");
                    var vhdFileInfo = new FileInfo(vhdFileName);
                    package.XPathSelectElement("Package/ActualSizeInBytes").SetValue(vhdFileInfo.Length);
                    
                    // Save the package XML to the disk.
                    using (var stream = new FileStream(Path.Combine(RedirectUtil.GetParentPath(vhdFileName),
                                                       Path.GetFileNameWithoutExtension(vhdFileName) +
                                                       ".package.xml"), FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        package.Save(stream);
                    }

                    // Done. Cleanup.
                    sw.Stop();
                    Logger.Info($"Package import completed! Runtime: {sw.Elapsed.TotalSeconds}s");
                }
            }
        }

        private string ReplaceRegVariables(string input)
        {
            string retVal = input;
            foreach (var (oldValue, newValue) in RegReplacements)
            {
                retVal = retVal.Replace(oldValue, newValue);
            }

            // The listed replacements are applied in order, so an earlier replacement can change
            // what a later one matches. Any "[{...}]" token left afterwards is only logged.
            if (AppVVariableRegex.IsMatch(retVal))
            {
                Logger.Warn($@"It appears as though we missed a variable in path: {retVal}. Please report this to Renvetor support");
            }
            
            return retVal;
        }
        
        /// <summary>
        /// Builds a 'MapEntry' object from the provided target path. This fully replaces the existing _target_path value in the MapEntry object by
        /// replacing all occurrences of VFS with the target provided as input, and replacing all occurrences of variables as well.
        /// </summary>
        /// <param name="targetPath">The target path.</param>
        /// <param name="entryKind">The kind of entry. Allows marking a map entry as directory.</param>
        /// <returns></returns>
        private MapEntry GetMapEntryFromTargetPath(string targetBasePath, string newTarget, ref string targetPath, uint entryKind = 0)
        {
            // Locate the original path.
            targetPath = targetPath.Replace(@"/", @"\");
            targetPath = Uri.UnescapeDataString(targetPath);
            if (ContainsParentSegment(targetPath))
            {
                // A rejected path throws instead of returning an entry. Callers must check the
                // path beforehand if one bad entry should not stop the import.
                throw new InvalidDataException($"Path leaves the target directory: {targetPath}");
            }

            StringBuilder targetPathBuilder = new StringBuilder(targetPath);
            targetPathBuilder = ReplaceFsPaths(targetPathBuilder);
            
            targetPath = targetPathBuilder.ToString();
            targetPath = newTarget + @"\" + targetPath;
            Logger.Debug($"Final FS entry path: {targetPath}. Adding entry.");
            // The original path is derived from the full target path, which already has the volume
            // prefix and the FS replacements applied.
            var origPath = RedirectUtil.GetOriginalPath(targetPath);
            var origPathSize = origPath.GetByteCount();

            // Remove everything prior to the target path. Example converted: 
            // 'C:\Slash\Slash\Slash\Slash_x64_release\_bundle_\_lw_profiles_\VFS\ProgramFilesX64\Slash\runtime.conf' -> '\ProgramFilesX64\Slash\runtime.conf'.
            if (targetPath.StartsWith(targetBasePath, StringComparison.OrdinalIgnoreCase))
            {
                targetPath = targetPath.Substring(targetBasePath.Length);
            }

            // Append target to the path.
            var modifiedTargetPath = $@"{targetBasePath}{targetPath}";
            var modifiedTargetPathSize = (uint) modifiedTargetPath.GetByteCount();
            var parentId = RedirectUtil.GetParentPath(origPath);

            // Set the updated target path value.
            targetPath = modifiedTargetPath;

            return new MapEntry()
            {
                Id = origPath,
                ParentId = parentId,
                orig_path = origPath,
                orig_path_size = origPathSize,
                target_path = modifiedTargetPath,
                target_size = modifiedTargetPathSize,
                link_kind = 1,
                kind = entryKind,
            };
        }

        /// <summary>
        /// Determines whether a relative path contains a segment that refers to a parent directory.
        /// </summary>
        /// <param name="path">The relative path.</param>
        private static bool ContainsParentSegment(string path)
        {
            // A segment counts as a parent reference if, after trimming, it has two or more
            // characters and all of them are dots. So "a/../b" and "a/ .../b" match, while "." and
            // "a.b" do not.
            return path.Replace('/', '\\').Split('\\')
                .Select(s => s.Trim())
                .Any(s => s.Length > 1 && s.All(c => c == '.'));
        }

        /// <summary>
        /// Returns a Memory Stream containing the formatted CAP file.
        /// </summary>
        private MemoryStream GetCapStream(List<MapEntry> allFsEntries, List<RegistryEntry> allRegEntries,
            List<ServiceEntry> allServiceEntries)
        {
            var cw = new AdvancedCapWriter();
            
            var printerEntries = new List<PrinterEntry>();
            var printerDriverEntries = new List<PrinterDriverEntry>();
            return cw.CreateFromEntries(allRegEntries, allFsEntries, allServiceEntries, printerEntries, printerDriverEntries);
        }

        /// <summary>
        /// Builds the tree and get root nodes.
        /// </summary>
        /// <param name="actualObjects">The actual objects.</param>
        private IEnumerable<Node> BuildTreeAndGetRoots(List<MapEntry> actualObjects)
        {
            var lookup = new Dictionary<string, Node>();
            actualObjects.ForEach(x =>
            {
                // TryAdd keeps the first entry for each Id and ignores later duplicates. An entry
                // becomes a root when no entry with its ParentId is present.
                lookup.TryAdd(x.Id, new Node
                {
                    AssociatedObject = x,
                    Path = x.orig_path
                });
            });

            foreach (var item in lookup.Values)
            {
                if (lookup.TryGetValue(item.AssociatedObject.ParentId, out var proposedParent))
                {
                    item.Parent = proposedParent;
                    proposedParent.Children.Add(item);
                }
            }

            return lookup.Values.Where(x => x.Parent == null);
        }

        /// <summary>
        /// Gets a node by path.
        /// </summary>
        /// <param name="rootNode">The root node.</param>
        /// <param name="path">The path.</param>
        private Node GetByPath(Node rootNode, string path)
        {
            Node result = null;
            // The match ignores case. The search checks this node, then each direct child, then
            // recurses into each grandchild, and returns the first match found in that order.
            if (rootNode.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                return rootNode;
            }

            foreach (var child in rootNode.Children)
            {
                if (result != null)
                {
                    break;
                }

                if (child.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    result = child;
                    break;
                }

                foreach (var child2 in child.Children)
                {
                    result = GetByPath(child2, path);
                    if (result != null)
                    {
                        break;
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Gets the entry bytes.
        /// </summary>
        /// <param name="entry">The entry.</param>
        private byte[] GetEntryBytes(ZipArchiveEntry entry)
        {
            // The whole entry is read into memory. Hive files and package files are both passed
            // around as byte arrays.
            Stream strm = entry.Open();
            using (var m = new MemoryStream())
            {
                strm.CopyTo(m);
                return m.ToArray();
            }
        }

        /// <summary>
        /// Gets the registry entries from key recursively.
        /// </summary>
        /// <param name="inputKey">The input key.</param>
        /// <param name="userKey">Whether or not this hive is a user key or not.</param>
        /// <param name="userClassesKey">Whether or not this key is a user classes key or not. 
        /// Unfortunately, we have to distinguish between the two, because supposedly the userClasses key is versioned but the user key is not. This
        /// determines how we interpret the key path.
        /// </param>
        private List<RegistryEntry> GetRegEntriesFromKey(RegistryKey inputKey, bool userKey = false,
            bool userClassesKey = false)
        {
            // Do you have any subkeys with actual values? Add all of them in a flat structure.
            // Then enumerate your subkeys, add them to the list.

            var registryEntries = new List<RegistryEntry>();
            // The registry path is converted once per key. Every value in the key shares the
            // converted key name.
            var baseKeyPath = this.GetUserKeyPath(inputKey.KeyPath, userKey, userClassesKey);

            Logger.Debug($"Processing registry key: {baseKeyPath}.");

            // Add entries within current key.
            if (inputKey.Values.Any())
            {
                foreach(var regVal in inputKey.Values)
                {
                    var valueName = regVal.ValueName;
                    // Workaround to handle reg entries named (Default) as we need empty string, not (Default)
                    if (valueName.Equals("(Default)", StringComparison.OrdinalIgnoreCase))
                    {
                        valueName = string.Empty;
                        Logger.Debug($@"Replacing (Default) value with empty string for key: {baseKeyPath}");
                    }
                    var keyNameLength = (uint) Encoding.Unicode.GetByteCount(baseKeyPath);
                    var valueNameLength = (uint) Encoding.Unicode.GetByteCount(valueName);

                    registryEntries.Add(new RegistryEntry
                    {
                        data = regVal.ValueDataRaw,
                        data_type = regVal.VkRecord.DataTypeRaw,
                        data_size = (uint) regVal.ValueDataRaw.Length,
                        key_name = baseKeyPath,
                        key_name_size = keyNameLength,
                        value_name = valueName,
                        value_name_size = valueNameLength,
                        operation = (uint) RegistryOperation.Set,
                    });
                }
            }
            else
            {
                // No values present in key, this is likely a directory. In this case, we don't
                // do anything with the parent. We just pass the full path into this function and it'll
                // add all entries within the path recursively. The root entry is ignored.
            }

            // Recursively getting sub key values.
            foreach (var subKey in inputKey.SubKeys)
            {
                registryEntries.AddRange(this.GetRegEntriesFromKey(subKey, userKey, userClassesKey));
            }

            Logger.Debug($"Registry key: {baseKeyPath} processed. Found: {registryEntries.Count} entries.");
            return registryEntries;
        }

        /// <summary>
        /// Gets a safe filename.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>A safe filename with respect to the target OS.</returns>
        private string GetSafeFilename(string filename)
        {
            // Each invalid file-name character is replaced with "_", so "A:B" becomes "A_B". Valid
            // names come back unchanged.
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Gets a list of shortcuts from "UserConfig" files within the package.
        /// </summary>
        /// <param name="args">The input arguments.</param>
        /// <param name="regReplacements">The list of registry replacements to make for each LNK.</param>
        /// <returns>A list of shortcut objects and the full path to the lnk.</returns>
        private List<Tuple<string, Lnk>> GetShortcuts(ProcessorArgs args, List<(string oldValue, string newValue)> regReplacements)
        {
            var lnks = new List<Tuple<string, Lnk>>();
            try
            {
                //Get local app directory
                var tempLinkFolder = Path.GetTempPath() ?? "";
                
                //Get "UserConfig" file
                var configFiles = Directory.GetFiles(Path.GetDirectoryName(args.InputPath), "*UserConfig*");
                if (configFiles == null || configFiles.Length < 1)
                {
                    return lnks;
                }
                
                var configFilePath = configFiles[0];
                Logger.Info($"Located user configuration file: {configFilePath}. Importing information from it.");

                using (var f = File.OpenRead(configFilePath))
                {
                    var doc = XDocument.Load(f);
                    var sList = GetShortcutList(doc);
                    
                    //Create each one of them in the special folder
                    foreach (var s in sList)
                    {
                        // Replace registry variables prior to use with input paths.
                        s.Arguments = ReplaceRegVariables(s.Arguments);
                        s.Location = ReplaceRegVariables(s.Location);
                        s.Target = ReplaceRegVariables(s.Target);
                        s.WorkingDirectory = ReplaceRegVariables(s.WorkingDirectory);
                        s.IconLocation = ReplaceRegVariables(s.IconLocation);
                        
                        // Create the shortcut.
                        var rootFolder = Path.GetDirectoryName(s.Target);
                        var fileName = Path.GetFileName(s.Target);
                        // Each shortcut is built in the temp folder under the file name of its
                        // Location. Two shortcuts with the same file name share that temp path.
                        var tempLinkFileLocation = tempLinkFolder + (OperatingSystem.IsWindows()
                            ? Path.GetFileName(s.Location)
                            : s.Location.Substring(s.Location.LastIndexOf('\\') + 1));
                        Util.ShortcutUtil.CreateShortcut(tempLinkFileLocation, s.WorkingDirectory, rootFolder, fileName, s.Arguments, s.IconLocation, s.IconIndex);
                        lnks.Add(new Tuple<string, Lnk>(tempLinkFileLocation, s));
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Warn($@"Error encountered getting shortcut information from user configuration file. Error: {exc}");
            }

            return lnks;
        }
        
        /// <summary>
        /// Returns a shortcut list from a "UserConfig" xml file.
        /// </summary>
        /// <param name="configDoc">The configuration XML document. This file should contain "UserConfig" in its name.</param>
        private List<Lnk> GetShortcutList(XDocument configDoc)
        {
            var lnks = new List<Lnk>();
            // Setup the header to reference the proper namespace.
            var schema = "http://schemas.microsoft.com/appv/2010/userconfiguration";
            XmlNamespaceManager ns = new XmlNamespaceManager(configDoc.CreateReader().NameTable);
            ns.AddNamespace("ns", schema);
            
            // Select all of the extensions that contain Shortcut elements.
            var configElements =
                configDoc.XPathSelectElement("./ns:UserConfiguration/ns:Subsystems/ns:Shortcuts", ns)
                    ?.XPathSelectElements("./ns:Extensions/ns:Extension[@Category='AppV.Shortcut']/ns:Shortcut", ns)
                ?? Enumerable.Empty<XElement>();

            foreach (var extension in configElements)
            {
                // Holder for our values.
                var lnk = new Lnk
                {
                    IconIndex = 0
                };
                // Element names are compared in lower case and unknown elements are ignored.
                // Path-like values get registry and FS substitution. Arguments and Description are
                // taken verbatim.
                foreach (XElement element in extension.Elements())
                {
                    switch (element.Name.LocalName.ToLower())
                    {
                        case "file":
                            lnk.Location = ReplaceFsPaths(new StringBuilder(ReplaceRegVariables(element.Value))).ToString();
                            break;
                        case "target":
                            lnk.Target = ReplaceFsPaths(new StringBuilder(ReplaceRegVariables(element.Value))).ToString();
                            break;
                        case "icon":
                            lnk.IconLocation = ReplaceFsPaths(new StringBuilder(ReplaceRegVariables(element.Value)))
                                .ToString();
                            break;
                        case "arguments":
                            lnk.Arguments = element.Value;
                            break;
                        case "workingdirectory":
                            lnk.WorkingDirectory = ReplaceFsPaths(new StringBuilder(ReplaceRegVariables(element.Value)))
                                .ToString();
                            break;
                        case "description":
                            lnk.Description = element.Value;
                            break;
                        case "showcommand":
                            lnk.ShowCommand = Convert.ToInt32(element.Value);
                            break;
                    }
                }
                lnks.Add(lnk);
            }

            return lnks;
        }
        
        /// <summary>
        /// Gets a "key path" from a root kernel path.
        /// </summary>
        /// <param name="rootedKernelPath">The path to translate into a standard system path.</param>
        /// <param name="userKey">Whether or not this hive is a user key or not.</param>
        /// <param name="userClassesKey">Whether or not this key is a user classes key or not.
        /// Unfortunately, we have to distinguish between the two, because supposedly the userClasses key is versioned but the user key is not. This
        /// determines how we interpret the key path.
        /// </param>
        private string GetUserKeyPath(string rootedKernelPath, bool userKey = false, bool userClassesKey = false)
        {
            // This brings us from "ROOT\REGISTRY\MACHINE" to "hklm" standard syntax for windows registry.
            string returnKey = rootedKernelPath;
            // For APPX registry hives, everything up including to the 'registry' portion is filler until the AppVCurrentUserSID replacement.
            if (!userKey && !userClassesKey)
            {
                var registryIndex = returnKey.IndexOf(@"\REGISTRY\", StringComparison.OrdinalIgnoreCase);
                if (registryIndex >= 0)
                {
                    // Ten is the length of "\REGISTRY\", so "ROOT\REGISTRY\MACHINE\Software\X"
                    // becomes "MACHINE\Software\X" before the hive prefix is rewritten.
                    returnKey = rootedKernelPath.Substring(registryIndex + 10);
                }

                if (returnKey[0] == char.Parse("M"))
                {
                    // This is a case-sensitive replace of every "MACHINE" in the path, so
                    // "MACHINE\Software\X" becomes "hklm\Software\X".
                    returnKey = returnKey.Replace("MACHINE", "hklm");
                }

                if (returnKey[0] == char.Parse("U")) //user
                {
                    // An App-V per-user key keeps its SID placeholder in the path. Replacing the
                    // whole "USER\[{AppVCurrentUserSID}]" prefix maps it to "hkcu" rather than to
                    // "hku".
                    returnKey = returnKey.Replace(@"USER\[{AppVCurrentUserSID}]", "hkcu");
                    if (returnKey.StartsWith("hkcu_Classes")) //user classes
                    {
                        returnKey = returnKey.Replace("hkcu_Classes", "hkcu\\Software\\Classes");
                    }

                    if (returnKey.Equals("USER", StringComparison.OrdinalIgnoreCase))
                    {
                        returnKey = "hkcu";
                    }
                }
            }

            // This better way of handling this is probably in the THINSTALLER.INI importer, which essentially dictates to us which
            // files that user hives / user classes hives reside in. We just blindly write what we know is going to work correctly
            // during runtime though. 
            if (userKey)
            {
                // Four is the length of "ROOT", so for a User.dat hive "ROOT\Software\X" becomes
                // "hkcu\Software\X". This assumes the path was not rewritten above, which holds
                // because that block only runs for machine hives.
                returnKey = returnKey.Substring(4);
                returnKey = returnKey.Insert(0, "hkcu");
            }

            if (userClassesKey)
            {
                // UserClasses.dat keys land under the classes branch, so "ROOT\CLSID\{x}" becomes
                // "hkcu\Software\Classes\CLSID\{x}".
                returnKey = returnKey.Substring(4);
                returnKey = returnKey.Insert(0, "hkcu\\Software\\Classes");
            }
            
            if (returnKey.StartsWith("hkcu_Classes", StringComparison.OrdinalIgnoreCase))
            {
                // Twelve is the length of "hkcu_Classes", so "hkcu_Classes\X" becomes
                // "hkcu\Software\Classes\X".
                returnKey = returnKey.Substring(12);
                returnKey = returnKey.Insert(0, "hkcu\\Software\\Classes");
            }

            if (returnKey.StartsWith("DEFAULT", StringComparison.OrdinalIgnoreCase))
            {
                // Seven is the length of "DEFAULT", so "DEFAULT\X" becomes "hku\.DEFAULT\X".
                returnKey = returnKey.Substring(7);
                returnKey = returnKey.Insert(0, "hku\\.DEFAULT");
            }
            
            if (returnKey.StartsWith("USER", StringComparison.OrdinalIgnoreCase))
            {
                // Any "USER" prefix still left at this point is a per-user hive other than the
                // current user. Four is the length of "USER", so "USER\S-1-5-18\X" becomes
                // "hku\S-1-5-18\X".
                returnKey = returnKey.Substring(4);
                returnKey = returnKey.Insert(0, "hku");
            }

            return returnKey;
        }
        
        /// <summary>
        /// Processes a set of map entries and returns the 'actual' map entries. This accounts for directing the parent volume to the target drive letter
        /// and performing actions of "multi-switchout" to capture additional 'critical' core directories.
        /// </summary>
        /// <param name="mapEntries">The initial list of map entries.</param>
        /// <param name="driveLetter">The drive letter of the root volume.</param>
        /// <returns>Returns a list of actual map entries, including processing of all directories that match "multi-part" switchout entries.
        /// </returns>
        private List<MapEntry> ProcessFsEntries(List<MapEntry> mapEntries, out string driveLetter)
        {
            driveLetter = string.Empty;
            var outMapEntries = new List<MapEntry>();
            
            // Sort the collection of map entries by their original path length. Length is used as a comparison metric instead of string, because we're interested
            // in discovering parent nodes closer to the root of the tree sooner, thus using the length of the path, we assume a lesser length path
            // is typically closer to the tree root, whereas children entries are obviously longer.
            mapEntries.Sort((m1, m2) => m1.orig_path.Length.CompareTo(m2.orig_path.Length));

            // Builds a node tree of all map entries and returns just the root node (which should have a path of "C:\").
            var allNodes = BuildTreeAndGetRoots(mapEntries);
            // The first root is taken as the volume. Its Path becomes driveLetter and the prefix
            // for every path in additionalPaths, for example "C:" giving "C:\ProgramData". With no
            // entries at all, an empty list and an empty drive letter come back.
            var rootNode = allNodes.FirstOrDefault();
            if (rootNode == null)
            {
                return outMapEntries;
            }

            // Set the drive letter value.
            driveLetter = rootNode.Path;
            
            // Some paths just don't exist, this happens on MSIX imports with purely VFS roots. So, always choose paths that exist. No problem.
            // The sequence of paths is important. Don't change it.
            var additionalPaths = new[]
            {
                rootNode.Path + @"\Users\Public\Desktop",
                rootNode.Path + @"\ProgramData",
                rootNode.Path + @"\ProgramData\Microsoft\Windows\Start Menu\Programs",
                rootNode.Path + @"\Program Files",
                rootNode.Path + @"\Program Files (x86)",
                rootNode.Path + @"\Windows\Installer"
            };

            // The nuanced concept which is supported here is called: "multi-switchout". Our filesystem portion previously (before import, specifically
            // using the GUI tool) would create a separate sub-volume within VHDs for the purposes of discovering non-profile critical directories (things
            // within ProgramData, and other root C:\ directories which can be written to and aren't covered by profiles). However, the filter driver was
            // not designed to 'take advantage' of this lookup strategy for only SPECIFIC directories, it captured everything under 'C:' all the same.
            // To optimize this (and basically perform a 'multi-redirect'), we perform a top-level directory lookup for the directories container within
            // the 'additionalPaths' variable. This is 'additionalPaths * parentDir' max complexity, so not horrifically expensive, and we only do it
            // at startup (so, not at I/O time). We then of course unwrap each additionalPath directory, take the directories themselves, and reinsert those
            // entries into the 'outMapEntries' collection. Why? We do this to ensure that every entry within our returned map entries set is referenced EXACTLY
            // ONCE (which is a very nuanced requirement of the CAP structure that if violated can cause major issues), and the child elements
            // are more 'targeted' in their directory selection (which is always okay to do in terms of redirect behavior at I/O time, less directories within
            // the VHD containment structure is better at the end of the day). Directories, by the way, are more or less useless in containing conditional imports.
            foreach (var path in additionalPaths)
            {
                // Only the direct children of these six directories are copied to the output.
                // Entries anywhere else in the tree, including the directories themselves, are
                // dropped from the map. Entries deeper than a child are reached only through that
                // child.
                var node = GetByPath(rootNode, path);
                if (node != null)
                {
                    foreach(var child in node.Children)
                    {
                        // See, for example: $PACKAGEROOT\VFS\ProgramData\Package Cache.
                        // The redirect actually used to crash Avast Antivirus (with a BSOD) on Windows 10.
                        // It rendered the system non-functional. Check the deny_list.cfg for why this was ignored.
                        if (!child.Path.Equals(rootNode.Path + @"\ProgramData\Microsoft", StringComparison.OrdinalIgnoreCase))
                        {
                            outMapEntries.Add(child.AssociatedObject);
                        }
                    }
                }
            }
            
            // All done!
            return outMapEntries;
        }

        /// <summary>
        /// Replaces all instances of "VFS" with the specified FS replacement path from the "_fsReplacementPaths" collection in the original class.
        /// </summary>
        /// <param name="targetPathBuilder">The target path StringBuilder class instance.</param>
        private StringBuilder ReplaceFsPaths(StringBuilder targetPathBuilder)
        {
            // Performs operations not related to variable substitution.
            foreach (var entry in this._args.FsReplacementPaths)
            {
                // Configured replacements are applied in dictionary order. Afterwards every "VFS"
                // left anywhere in the path is removed, not just a leading one.
                targetPathBuilder = targetPathBuilder.Replace(entry.Key, entry.Value);
            }
            targetPathBuilder = targetPathBuilder.Replace("VFS", string.Empty);
            // Any "[{...}]" token that is left only causes a warning. The path is still used as it
            // is.
            if (AppVVariableRegex.IsMatch(targetPathBuilder.ToString()))
            {
                Logger.Warn($@"Path still contains a variable after replacement: {targetPathBuilder}");
            }

            return targetPathBuilder;
        }
        
        /// <summary>
        /// Converts a string array to a null-separated multi-string.
        /// </summary>
        /// <param name="stringArray">The string array to translate.</param>
        private static string StringArrayToMultiString(ICollection<string> stringArray)
        {
            StringBuilder multiStringBuilder = new StringBuilder();
            if (stringArray == null)
            {
                return multiStringBuilder.ToString();
            }

            foreach (string item in stringArray)
            {
                // Each item is followed by '\0', so ["a","b"] becomes "a\0b\0". A null collection
                // gives an empty string.
                multiStringBuilder.Append(item);
                multiStringBuilder.Append('\0');
            }

            return multiStringBuilder.ToString();
        }

        /// <summary>
        /// Gets a registry value from a key by name.
        /// </summary>
        /// <param name="sub">The key to retrieve values from.</param>
        /// <param name="v">The value name to get.</param>
        private object TryGetValue(RegistryKey sub, string v)
        {
            object retVal = null;
            foreach (var x in sub.Values)
            {
                // Names match without regard to case. The first match wins, and null means the
                // value is absent.
                if (x.ValueName.Equals(v, StringComparison.OrdinalIgnoreCase))
                {
                    retVal = x.ValueData;
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Attempts to write a temporary file to the disk, such that we can process it after it is converted to Streams or VHD writes.
        /// </summary>
        /// <param name="outputPath">The output path.</param>
        /// <param name="entry">The registry hive entry.</param>
        /// <param name="tmpFileName">The temporary file name of the written file (which exists in the same directory).</param>
        private void WriteEntryToTempFile(string outputPath, ZipArchiveEntry entry, out string tmpFileName)
        {
            var strm = entry.Open();
            tmpFileName = outputPath + @"\" + Guid.NewGuid() + ".dat";
            using (var fs = new FileStream(tmpFileName, FileMode.CreateNew, FileAccess.Write))
            {
                strm.CopyTo(fs);
            }
        }

        private class Lnk
        {
            public string Location { get; set; }
            public int IconIndex { get; set; }
            public string IconLocation { get; set; }
            public string Arguments { get; set; }
            public string Description { get; set; }
            public int Hotkey { get; set; }
            public string Target { get; set; }
            public int ShowCommand { get; set; }
            public string WorkingDirectory { get; set; }
        }
    }
}

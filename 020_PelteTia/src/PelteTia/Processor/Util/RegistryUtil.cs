/*
 * Turns parsed registry keys into flat record structs from CapFileStream: registry value entries
 * with rewritten key paths, printer entries with port, DEVMODE and driver data, and service
 * entries. Key walks recurse depth-first, and searches by name return the first match at any
 * depth. Printer processing reads port and driver details from Control\Print under the first key
 * whose name contains "ControlSet". Driver file lookups remove matched entries from the caller's
 * fsEntries list, so the order printers are handled in changes the paths later drivers get.
 * Missing values become empty strings or zero, and records that lack a required value are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.RegularExpressions;
using PelteTia.Extensions;
using Registry.Abstractions;
using VirtFsService.CapSupport;
using static VirtFsService.CapSupport.CapFileStream;
using VirtFsService.Extensions;

namespace PelteTia.Processor.Util
{
    internal static class RegistryUtil
    {
        private static readonly log4net.ILog Logger =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Flattens a key and all its descendants depth-first: a key's own values come before those
        /// of its subkeys. The two flags choose how GetUserKeyPath rewrites each key's path and are
        /// passed unchanged to every recursive call.
        /// </summary>
        public static List<RegistryEntry> GetRegEntriesFromKey(RegistryKey inputKey, bool userKey = false, bool userClassesKey = false)
        {
            var regs = new List<RegistryEntry>();

            // Computed once per key and shared by all of its values, so every entry from one key
            // carries the same key_name and key_name_size.
            var keyPath = GetUserKeyPath(inputKey.KeyPath, userKey, userClassesKey);
            Logger.Debug("Processing registry key: " + keyPath + ".");
            
            if (inputKey.Values.Any())
            {
                foreach (var value in inputKey.Values)
                {
                    var valueName = value.ValueName;
                    // A value named "(Default)", in any letter case, is stored with an empty name,
                    // so its value_name_size becomes 0.
                    if (valueName.Equals("(Default)", StringComparison.InvariantCultureIgnoreCase))
                    {
                        valueName = string.Empty;
                        Logger.Debug("Replacing (Default) value with empty string for key: " + keyPath);
                    }

                    // UTF-16 byte count with no terminator, two bytes per UTF-16 code unit:
                    // "hklm\Software" has 13 characters, giving 26.
                    var keyNameSize = Convert.ToUInt32(Encoding.Unicode.GetByteCount(keyPath));
                    var valueNameSize = Convert.ToUInt32(Encoding.Unicode.GetByteCount(valueName));

                    // Raw bytes and the raw type from the value record are copied as they are,
                    // with no decoding by data type; operation is the constant 1 for every entry
                    // made here.
                    regs.Add(new RegistryEntry
                    {
                        data = value.ValueDataRaw,
                        data_type = value.VkRecord.DataTypeRaw,
                        data_size = Convert.ToUInt64(value.ValueDataRaw.Length),
                        key_name = keyPath,
                        key_name_size = keyNameSize,
                        value_name = valueName,
                        value_name_size = valueNameSize,
                        operation = 1
                    });
                }
            }

            foreach (var subKey in inputKey.SubKeys)
            {
                // Each level adds one recursive call, and the child's whole list is appended, so
                // the count logged below includes all descendants.
                regs.AddRange(GetRegEntriesFromKey(subKey, userKey, userClassesKey));
            }
            Logger.Debug($"Registry key: {keyPath} processed. Found: {regs.Count} entries.");
            return regs;
        }

        /// <summary>
        /// Both out lists are assigned new empty lists before any early return, so callers never
        /// get null. A printer is kept only if it has a Name value and a port that resolves; its
        /// driver goes into the second list only when the driver lookup returns a name.
        /// </summary>
        public static void GetPrintersFromRegistry(RegistryKey rootKey, List<MapEntry> fsEntries,
            out List<PrinterEntry> printerEntries, out List<PrinterDriverEntry> printerDriverEntries)
        {
            printerEntries = new List<PrinterEntry>();
            printerDriverEntries = new List<PrinterDriverEntry>();
            
            // Both lookups search recursively and return the first match at any depth, not a
            // direct child. Without a "Windows NT" key there is no printers key either.
            var winNtKey = GetSubkeyByName(rootKey, "Windows NT");
            var printerKey = winNtKey == null ? null : GetSubkeyByName(winNtKey, "Printers");

            if (printerKey == null)
            {
                Logger.Error(
                    $"Failed to get printers key from root key: {rootKey.KeyPath}. Unable to process printer entries.");
                return;
            }
            
            // Each direct subkey of the printers key is handled as one printer.
            foreach (var printer in printerKey.SubKeys)
            {
                // Value names here are matched with the default string Equals, which is
                // case-sensitive, unlike TryGetValue and the key-name searches.
                var printerEntry = new PrinterEntry
                {
                    printer_name = printer.Values.FirstOrDefault(v => v.ValueName.Equals("Name"))
                        ?.ValueData
                };

                // Without a name the printer is dropped before any port or driver lookup, so its
                // driver files stay in fsEntries.
                if (string.IsNullOrEmpty(printerEntry.printer_name))
                {
                    Logger.Debug($"Located invalid printer entry for key: {printer.KeyName}. Skipping.");
                    continue;
                }
                    
                // Any missing string value becomes "" so the size fields below can be computed; a
                // value that is present but empty also stays "".
                printerEntry.port_name = printer.Values.FirstOrDefault(v => v.ValueName.Equals("Port"))
                    ?.ValueData ?? "";
                printerEntry.driver_name =
                    printer.Values.FirstOrDefault(v => v.ValueName.Equals("Printer Driver"))?.ValueData ?? "";
                printerEntry.comment = printer.Values.FirstOrDefault(v => v.ValueName.Equals("Comment"))
                    ?.ValueData ?? "";
                printerEntry.location =
                    printer.Values.FirstOrDefault(v => v.ValueName.Equals("Location"))?.ValueData ?? "";
                printerEntry.sep_file =
                    printer.Values.FirstOrDefault(v => v.ValueName.Equals("Separator File"))?.ValueData ??
                    "";
                printerEntry.print_processor =
                    printer.Values.FirstOrDefault(v => v.ValueName.Equals("Print Processor"))?.ValueData ??
                    "";
                printerEntry.data_type =
                    printer.Values.FirstOrDefault(v => v.ValueName.Equals("Data Type"))?.ValueData ?? "";
                printerEntry.parameters =
                    printer.Values.FirstOrDefault(v => v.ValueName.Equals("Parameters"))?.ValueData ?? "";

                // Sizes are UTF-16 byte counts without a terminator, matching the registry entries
                // above.
                printerEntry.printer_name_size =
                    Convert.ToUInt32(Encoding.Unicode.GetByteCount(printerEntry.printer_name));
                printerEntry.port_name_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(printerEntry.port_name));
                printerEntry.driver_name_size =
                    Convert.ToUInt32(Encoding.Unicode.GetByteCount(printerEntry.driver_name));
                printerEntry.comment_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(printerEntry.comment));
                printerEntry.location_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(printerEntry.location));
                printerEntry.sep_file_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(printerEntry.sep_file));
                printerEntry.print_processor_size =
                    Convert.ToUInt32(Encoding.Unicode.GetByteCount(printerEntry.print_processor));
                printerEntry.data_type_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(printerEntry.data_type));
                printerEntry.parameters_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(printerEntry.parameters));

                var attributes = printer.Values.FirstOrDefault(v => v.ValueName.Equals("Attributes"))
                                     ?.ValueDataRaw ?? new byte[0];

                // DWORD values are accepted only when exactly 4 bytes long and are read in machine
                // byte order; any other length leaves the field at its default of zero.
                if (attributes.Length == 4)
                    printerEntry.attributes = BitConverter.ToUInt32(attributes, 0);

                var prio = printer.Values.FirstOrDefault(v => v.ValueName.Equals("Priority"))
                               ?.ValueDataRaw ?? new byte[0];

                if (prio.Length == 4)
                    printerEntry.priority = BitConverter.ToUInt32(prio, 0);

                var startTime = printer.Values.FirstOrDefault(v => v.ValueName.Equals("StartTime"))
                                    ?.ValueDataRaw ?? new byte[0];

                if (startTime.Length == 4)
                    printerEntry.start_time = BitConverter.ToUInt32(startTime, 0);

                var untilTime = printer.Values.FirstOrDefault(v => v.ValueName.Equals("UntilTime"))
                                    ?.ValueDataRaw ?? new byte[0];

                if (untilTime.Length == 4)
                    printerEntry.until_time = BitConverter.ToUInt32(untilTime, 0);

                var status = printer.Values.FirstOrDefault(v => v.ValueName.Equals("Status"))
                                 ?.ValueDataRaw ?? new byte[0];

                if (status.Length == 4)
                    printerEntry.status = BitConverter.ToUInt32(status, 0);

                var jobs = printer.Values.FirstOrDefault(v => v.ValueName.Equals("Jobs"))
                               ?.ValueDataRaw ?? new byte[0];

                if (jobs.Length == 4)
                    printerEntry.jobs = BitConverter.ToUInt32(jobs, 0);

                var averagePpm = printer.Values.FirstOrDefault(v => v.ValueName.Equals("AveragePPM"))
                                     ?.ValueDataRaw ?? new byte[0];

                if (averagePpm.Length == 4)
                    printerEntry.average_ppm = BitConverter.ToUInt32(averagePpm, 0);

                // Set to 0 for every printer: no security descriptor data is read from the key.
                printerEntry.dacl_present = 0;

                var devMode = GetDevMode(printer);

                // GetDevMode returns a default struct when no DEVMODE value exists; the DEVMODE is
                // attached and marked present only when its dmFields differs from NonePresent.
                if (devMode.dmFields != CapFileStream.DM.NonePresent)
                {
                    printerEntry.dev_mode = devMode;
                    printerEntry.devmode_present = 1;
                }

                // The port check comes before the driver lookup, so a printer dropped here never
                // reaches GetPrinterDriverEntry and removes nothing from fsEntries.
                var printerPort = GetPrinterPortEntry(rootKey, printer);

                if (string.IsNullOrEmpty(printerPort.port_name))
                {
                    Logger.Warn($"Located invalid port entry for printer: {printer.KeyName}. Skipping.");
                    continue;
                }
                
                printerEntry.port = printerPort;

                // Driver lookup may remove entries from fsEntries. The printer is added even when
                // the lookup fails and returns an entry with no name.
                var printerDriver = GetPrinterDriverEntry(fsEntries, rootKey, printer);
                
                printerEntries.Add(printerEntry);
                
                // Drivers are not deduplicated: two printers sharing a driver yield two driver
                // entries, and the second gets bare file names for any files the first already
                // removed from fsEntries.
                if (!string.IsNullOrEmpty(printerDriver.name))
                    printerDriverEntries.Add(printerDriver);
            }
        }

        /// <summary>
        /// Looks up the printer's driver key under Control\Print of the first "ControlSet" key and
        /// fills a driver record from it. Every failure returns a fresh entry whose name is unset,
        /// which the caller treats as no driver. Located file entries are removed from fsEntries,
        /// so each mapped file is given to one driver only.
        /// </summary>
        public static PrinterDriverEntry GetPrinterDriverEntry(List<MapEntry> fsEntries, RegistryKey rootKey, RegistryKey printerKey)
        {
            var driverEntry = new PrinterDriverEntry();

            driverEntry.name =
                printerKey.Values.FirstOrDefault(v => v.ValueName.Equals("Printer Driver"))?.ValueData ?? "";

            if (string.IsNullOrEmpty(driverEntry.name))
            {
                Logger.Warn($"Located invalid driver entry for printer: {printerKey.KeyName}. Skipping.");
                return new PrinterDriverEntry();
            }

            // Depth-first, case-insensitive substring match, so whichever key containing
            // "controlset" comes first in enumeration order is used, whether it is a numbered set
            // or a current set.
            var controlSetKey = GetFirstSubkeyContainingText(rootKey, "ControlSet");

            if (controlSetKey == null)
            {
                Logger.Error(
                    $"Failed to locate ControlSet key from root key: {rootKey.KeyPath}. Unable to process port entry.");
                return new PrinterDriverEntry();
            }

            // Both path segments must be direct children of each other, unlike the recursive
            // driver search that follows.
            var printKey = GetSubkeyByPath(controlSetKey, @"Control\Print");

            if (printKey == null)
            {
                Logger.Error(
                    $"Failed to locate Print key from ControlSet key: {controlSetKey.KeyPath}. Unable to process port entry.");
                return new PrinterDriverEntry();
            }

            // Searched recursively below Print, so the first key at any depth whose name equals
            // the driver name wins.
            var driverKey = GetSubkeyByName(printKey, driverEntry.name);

            if (driverKey == null)
            {
                Logger.Error(
                    $"Failed to locate driver key from Print key: {printKey.KeyPath}. Unable to process port entry.");
                return new PrinterDriverEntry();
            }

            var dependentFiles = driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("Dependent Files"))
                                     ?.ValueDataRaw ?? new byte[0];

            // Each dependent file is cut to its file name and mapped through fsEntries. A located
            // file is replaced by its orig_path and removed from the list; otherwise the bare name
            // is kept.
            if (dependentFiles.Length != 0)
            {
                driverEntry.dependent_files = dependentFiles.ToDoubleNull();

                var dependentFileArray = dependentFiles.MultiStringToStringArray();
                var dependentFileMaps = new List<string>();
                
                foreach (var dependentFile in dependentFileArray)
                {
                    // Empty elements, such as those left by the terminating nulls, are skipped and
                    // add nothing to the rebuilt list.
                    if (string.IsNullOrEmpty(dependentFile))
                        continue;

                    var df = Path.GetFileName(dependentFile);

                    var outPath = GetFileFullPath(fsEntries, df, out var locatedEntry);

                    if (!string.IsNullOrEmpty(locatedEntry.orig_path))
                    {
                        fsEntries.Remove(locatedEntry);
                    }

                    dependentFileMaps.Add(outPath);
                }

                var dependentMulti = StringArrayToMultiString(dependentFileMaps);
                driverEntry.dependent_files = dependentMulti;
                // StringArrayToMultiString ends every element with '\0', and this adds one more:
                // ["a.dll", "b.dll"] becomes "a.dll\0b.dll\0\0".
                driverEntry.dependent_files += "\0";
            }

            var previousNames = driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("Previous Names"))
                                    ?.ValueDataRaw ?? new byte[0];
            
            if (previousNames.Length != 0)
                driverEntry.previous_names = previousNames.ToDoubleNull();

            // The same constant environment string is written for every driver, whatever the hive
            // holds.
            driverEntry.environment = "Windows x64";
            driverEntry.driver_path =
                driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("Driver"))?.ValueData ?? "";
            driverEntry.data_file =
                driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("Data File"))?.ValueData ?? "";
            driverEntry.config_file = driverKey.Values
                                          .FirstOrDefault(v => v.ValueName.Equals("Configuration File"))
                                          ?.ValueData ?? "";
            driverEntry.help_file =
                driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("Help File"))?.ValueData ?? "";
            driverEntry.monitor_name =
                driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("Monitor"))?.ValueData ?? "";
            driverEntry.default_data = string.Empty;
            driverEntry.mfg_name =
                driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("Manufacturer"))?.ValueData ?? "";
            driverEntry.oem_url =
                driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("OEM URL"))?.ValueData ?? "";
            driverEntry.hardware_id =
                driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("HardwareID"))?.ValueData ?? "";
            driverEntry.provider =
                driverKey.Values.FirstOrDefault(v => v.ValueName.Equals("Provider"))?.ValueData ?? "";

            // The registry value is passed whole, so it matches only when it equals a target_path
            // file name, case-insensitively. A value that holds a full path finds no entry and is
            // returned unchanged.
            driverEntry.driver_path = GetFileFullPath(fsEntries, driverEntry.driver_path, out var driverPathEntry);
            driverEntry.data_file = GetFileFullPath(fsEntries, driverEntry.data_file, out var dataFileEntry);
            driverEntry.config_file = GetFileFullPath(fsEntries, driverEntry.config_file, out var configFileEntry);
            driverEntry.help_file = GetFileFullPath(fsEntries, driverEntry.help_file, out var helpFileEntry);

            // Removal happens only after all four lookups, so if two fields name the same file
            // both get its orig_path before it leaves the list.
            if (!string.IsNullOrEmpty(driverPathEntry.orig_path))
                fsEntries.Remove(driverPathEntry);

            if (!string.IsNullOrEmpty(dataFileEntry.orig_path))
                fsEntries.Remove(dataFileEntry);

            if (!string.IsNullOrEmpty(configFileEntry.orig_path))
                fsEntries.Remove(configFileEntry);

            if (!string.IsNullOrEmpty(helpFileEntry.orig_path))
                fsEntries.Remove(helpFileEntry);

            // A missing Version value becomes four zero bytes, giving 0.
            driverEntry.version = BitConverter.ToUInt32(driverKey.Values
                                                            .FirstOrDefault(v => v.ValueName.Equals("Version"))
                                                            ?.ValueDataRaw ?? new byte[4], 0);
            driverEntry.driver_version = (driverKey
                                              .Values.FirstOrDefault(v => v.ValueName.Equals("DriverVersion"))
                                              ?.ValueData ?? "").ToUInt64();

            // The driver date is the processing time, not a date read from the hive. The 64-bit
            // file time is split into halves: 0x01D0000012345678 gives high 0x01D00000 and low
            // 0x12345678. The int casts keep the bit pattern, so a low half above int.MaxValue
            // becomes negative.
            var now = DateTime.Now;
            var fileTime = now.ToFileTimeUtc();
            var fileTimeHigh = (int)(fileTime >> 32);
            var fileTimeLow = (int)(fileTime & uint.MaxValue);
            driverEntry.driver_date = new VirtFsService.Util.Native.Win32FindFile.FILETIME
            {
                dwHighDateTime = fileTimeHigh,
                dwLowDateTime = fileTimeLow
            };

            driverEntry.name_size = driverEntry.name.GetByteCount();
            driverEntry.environment_size = driverEntry.environment.GetByteCount();
            driverEntry.driver_path_size = driverEntry.driver_path.GetByteCount();
            driverEntry.data_file_size = driverEntry.data_file.GetByteCount();
            driverEntry.config_file_size = driverEntry.config_file.GetByteCount();
            driverEntry.help_file_size = driverEntry.help_file.GetByteCount();
            driverEntry.dependent_files_size = driverEntry.dependent_files.GetByteCount();
            driverEntry.monitor_name_size = driverEntry.monitor_name.GetByteCount();
            // Fixed at 0 to match the empty default_data string set above.
            driverEntry.default_data_size = 0;
            driverEntry.mfg_name_size = driverEntry.mfg_name.GetByteCount();
            driverEntry.oem_url_size = driverEntry.oem_url.GetByteCount();
            driverEntry.hardware_id_size = driverEntry.hardware_id.GetByteCount();
            driverEntry.previous_names_size = driverEntry.previous_names.GetByteCount();
            driverEntry.provider_size = driverEntry.provider.GetByteCount();

            Logger.Debug("Driver Entry: " + driverEntry.name);
            Logger.Debug("Environment: " + driverEntry.environment);
            Logger.Debug("Driver Path: " + driverEntry.driver_path);
            Logger.Debug("Data File: " + driverEntry.data_file);
            Logger.Debug("Config File: " + driverEntry.config_file);
            Logger.Debug("Help File: " + driverEntry.help_file);
            Logger.Debug("Monitor Name: " + driverEntry.monitor_name);
            Logger.Debug("Default Data: " + driverEntry.default_data);
            Logger.Debug("Manufacturer Name: " + driverEntry.mfg_name);
            Logger.Debug("OEM URL: " + driverEntry.oem_url);
            Logger.Debug("Hardware ID: " + driverEntry.hardware_id);
            Logger.Debug("Provider: " + driverEntry.provider);
            Logger.Debug($"Version: {driverEntry.version}");
            Logger.Debug($"Driver Version: {driverEntry.driver_version}");
            Logger.Debug($"Driver Date: {driverEntry.driver_date}");

            return driverEntry;
        }

        /// <summary>
        /// Returns the orig_path of the first entry whose target_path file name equals fileName,
        /// ignoring case, or fileName itself. With no match the out value is the default entry;
        /// callers test its orig_path for emptiness before removing it from the list.
        /// </summary>
        private static string GetFileFullPath(List<MapEntry> fsEntries, string fileName, out MapEntry locatedEntry)
        {
            locatedEntry = fsEntries.FirstOrDefault(e =>
                Path.GetFileName(e.target_path).Equals(fileName, StringComparison.InvariantCultureIgnoreCase));

            if (!string.IsNullOrEmpty(locatedEntry.orig_path))
            {
                return locatedEntry.orig_path;
            }
            else
            {
                return fileName;
            }
        }

        /// <summary>
        /// Resolves a printer's port by finding a key named after the Port value anywhere below
        /// Control\Print\Monitors. Every missing step returns an empty entry, which makes the
        /// caller skip the printer.
        /// </summary>
        private static CapFileStream.PrinterPortEntry GetPrinterPortEntry(RegistryKey rootKey, RegistryKey printerKey)
        {
            var port = new CapFileStream.PrinterPortEntry();

            port.port_name = printerKey.Values.FirstOrDefault(v => v.ValueName.Equals("Port"))?.ValueData ?? "";

            if (string.IsNullOrEmpty(port.port_name))
            {
                Logger.Warn($"Located invalid port entry for printer: {printerKey.KeyName}. Skipping.");
                return new CapFileStream.PrinterPortEntry();
            }
            
            var controlSetKey = GetFirstSubkeyContainingText(rootKey, "ControlSet");

            if (controlSetKey == null)
            {
                Logger.Error(
                    $"Failed to locate ControlSet key from root key: {rootKey.KeyPath}. Unable to process port entry.");
                return new CapFileStream.PrinterPortEntry();
            }
            
            var printKey = GetSubkeyByPath(controlSetKey, @"Control\Print");

            if (printKey == null)
            {
                Logger.Error($"Failed to locate Print key from ControlSet key: {controlSetKey.KeyPath}. Unable to process port entry.");
                return new CapFileStream.PrinterPortEntry();
            }
            
            var monitorsKey = GetSubkeyByPath(printKey, "Monitors");

            if (monitorsKey == null)
            {
                Logger.Error($"Failed to locate Monitors key from ControlSet key: {controlSetKey.KeyPath}. Unable to process port entry.");
                return new CapFileStream.PrinterPortEntry();
            }

            // Recursive search, so the port key may sit at any depth under Monitors.
            var printerMonitor = GetSubkeyByName(monitorsKey, port.port_name);

            if (printerMonitor == null)
            {
                Logger.Error($"Failed to locate port key from Monitors key: {monitorsKey.KeyPath}. Unable to process port entry.");
                return new CapFileStream.PrinterPortEntry();
            }

            // Monitor name and DLL come from the matched key's parent: a match at Monitors\M\P
            // gives monitor name M and M's Driver value.
            port.monitor_name = printerMonitor.Parent.KeyName;
            port.monitor_environemnt = "Windows x64";
            port.monitor_dll =
                printerMonitor.Parent.Values.FirstOrDefault(v => v.ValueName.Equals("Driver"))?.ValueData ?? "";
            port.description = string.Empty;
            // Description is empty and port_type zero for every port made here.
            port.port_type = 0;

            return port;
        }

        /// <summary>
        /// Reads the "Default DevMode" binary value into a DEVMODE struct. Raw data shorter than
        /// the struct is zero-padded by ByteArrayToStructure; if the value is missing, a default
        /// struct is returned.
        /// </summary>
        private static CapFileStream.DEVMODE GetDevMode(RegistryKey printerKey)
        {
            Logger.Debug("Getting DEVMODE structure for printer: " + printerKey.KeyName);
            var devModeRaw = printerKey.Values
                                 .FirstOrDefault(v => v.ValueName.Equals("Default DevMode"))?.ValueDataRaw ??
                             new byte[0];

            if (devModeRaw.Length == 0)
            {
                Logger.Debug("Didn't locate DEVMODE structure for printer: " + printerKey.KeyName + ". Skipping.");
                return new CapFileStream.DEVMODE();
            }
            
            return ByteArrayToStructure<CapFileStream.DEVMODE>(devModeRaw);
        }

        /// <summary>
        /// Builds one entry per direct subkey of the services key; a null key yields an empty list.
        /// A service without ImagePath is skipped. Any exception while filling one service is
        /// logged and only that service is dropped, so the loop carries on with the next.
        /// </summary>
        public static List<ServiceEntry> GetServiceEntries(RegistryKey serviceKey)
        {
            var entries = new List<ServiceEntry>();

            if (serviceKey == null)
            {
                return entries;
            }

            foreach (var sub in serviceKey.SubKeys)
            {
                try
                {
                    Logger.Debug("Getting entry for service: " + sub.KeyName);
                    ServiceEntry entry = new ServiceEntry();

                    Logger.Debug("Filling service type.");
                    // A missing numeric value becomes 0. A value is converted with
                    // Convert.ToUInt32, so data it cannot convert throws and drops the service in
                    // the catch below.
                    entry.service_type = Convert.ToUInt32(TryGetValue(sub, "Type") ?? 0);
                    Logger.Debug("Filling start type.");
                    entry.start_type = Convert.ToUInt32(TryGetValue(sub, "Start") ?? 0);
                    Logger.Debug("Filling error control.");
                    entry.error_control = Convert.ToUInt32(TryGetValue(sub, "ErrorControl") ?? 0);
                    entry.service_name = sub.KeyName;
                    entry.service_name_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(entry.service_name));
                    Logger.Debug("Filling display name.");
                    // The cast needs string data; any other ValueData type throws
                    // InvalidCastException, which the catch turns into skipping the service.
                    entry.display_name = (string)TryGetValue(sub, "DisplayName") ?? string.Empty;
                    entry.display_name_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(entry.display_name));
                    Logger.Debug("Filling image path.");
                    entry.binary_path = (string)TryGetValue(sub, "ImagePath") ?? string.Empty;

                    // Checked only after the name fields are filled, so the work above is
                    // discarded for services without an image path.
                    if (string.IsNullOrEmpty(entry.binary_path))
                    {
                        Logger.Debug("Located invalid service entry: " + sub.KeyName + ". Skipping.");
                        continue;
                    }
                    
                    Logger.Debug("Image path: " + entry.binary_path);
                    entry.binary_path_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(entry.binary_path));
                    Logger.Debug("Filling load order group.");
                    entry.load_order_group = (string)TryGetValue(sub, "Group") ?? string.Empty;
                    entry.load_order_group_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(entry.load_order_group));
                    Logger.Debug("Filling dependencies.");
                    var deps = sub.Values.FirstOrDefault(v => v.ValueName.Equals("DependOnService", StringComparison.InvariantCultureIgnoreCase))?.ValueDataRaw;

                    // When the value is missing, dependencies and its size stay at their defaults.
                    // When present, empty pieces are removed and each name gets one '\0' with no
                    // extra final null: "A\0B\0\0" becomes "A\0B\0", a size of 8 bytes.
                    if (deps != null)
                    {
                        // The raw REG_MULTI_SZ data holds the names, each ended by '\0'.
                        entry.dependencies = StringArrayToMultiString(Encoding.Unicode.GetString(deps).Split('\0', StringSplitOptions.RemoveEmptyEntries));
                        entry.dependencies_size = Convert.ToUInt32(Encoding.Unicode.GetByteCount(entry.dependencies));
                    }

                    Logger.Debug("Filling object name.");
                    entry.service_start_name = (string)TryGetValue(sub, "ObjectName") ?? string.Empty;
                    entry.service_start_name_size =
                        Convert.ToUInt32(Encoding.Unicode.GetByteCount(entry.service_start_name));
                    // No password data is read; only a zero size is written.
                    entry.password_size = 0;

                    entries.Add(entry);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Failed to fill service entry data for service: {sub.KeyName}. Error: {ex.Message}");
                }
            }

            return entries;
        }

        /// <summary>
        /// Pre-order depth-first search: each child is tested, then searched fully, before its next
        /// sibling, and the root itself is never tested. Under A{B{X}}, C{X}, the X below B is
        /// returned. Returns null when nothing matches.
        /// </summary>
        public static RegistryKey GetSubkeyByName(RegistryKey rootKey, string subKeyName)
        {
            foreach (var sub in rootKey.SubKeys)
            {
                if (sub.KeyName.Equals(subKeyName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return sub;
                }

                var tempSub = GetSubkeyByName(sub, subKeyName);
                
                if (tempSub != null)
                    return tempSub;
            }

            return null;
        }

        /// <summary>
        /// Each backslash-separated segment must be a direct child of the previous key, matched
        /// case-insensitively; the first missing segment returns null. An empty path becomes one
        /// empty segment, which matches only a child with an empty name.
        /// </summary>
        public static RegistryKey GetSubkeyByPath(RegistryKey rootKey, string subKeyPath)
        {
            var parts = subKeyPath.Split('\\');

            RegistryKey currentKey = rootKey;

            foreach (var part in parts)
            {
                var nextKey = currentKey.SubKeys.FirstOrDefault(k =>
                    k.KeyName.Equals(part, StringComparison.InvariantCultureIgnoreCase));

                if (nextKey == null)
                    return null;

                currentKey = nextKey;
            }

            return currentKey;
        }

        /// <summary>
        /// Same traversal order as GetSubkeyByName, but it tests whether a name contains the text,
        /// after lower-casing both with the current culture.
        /// </summary>
        public static RegistryKey GetFirstSubkeyContainingText(RegistryKey rootKey, string text)
        {
            foreach (var sub in rootKey.SubKeys)
            {
                if (sub.KeyName.ToLower().Contains(text.ToLower()))
                {
                    return sub;
                }

                var tempSub = GetFirstSubkeyContainingText(sub, text);
                
                if (tempSub != null)
                    return tempSub;
            }

            return null;
        }

        /// <summary>
        /// Rewrites a kernel-style key path into a short-root form. "REGISTRY" alone gives an empty
        /// path. Without flags, "\REGISTRY\MACHINE\SYSTEM\ControlSet001\Services" becomes
        /// "hklm\SYSTEM\CurrentControlSet\Services". The flags replace the first four characters
        /// with a user root instead.
        /// </summary>
        private static string GetUserKeyPath(string rootedKernelPath, bool userKey = false,
            bool userClassesKey = false)
        {
            string keyPath = rootedKernelPath;

            if (keyPath.Equals("REGISTRY", StringComparison.InvariantCultureIgnoreCase))
            {
                return string.Empty;
            }

            if (!userKey && !userClassesKey)
            {
                // root the path
                var rootKeyIndex = keyPath.IndexOf("\\REGISTRY\\", StringComparison.InvariantCultureIgnoreCase);

                // Ten is the length of "\REGISTRY\", so the remainder starts right after that
                // prefix.
                if (rootKeyIndex >= 0)
                    keyPath = rootedKernelPath.Substring(rootKeyIndex + 10);
                
                // Also strips a leading "REGISTRY\" with no backslash before it, which is how hive
                // root paths without the kernel prefix look. Example: "\REGISTRY\MACHINE\Software"
                // and "REGISTRY\MACHINE\Software" both become "MACHINE\Software".
                rootKeyIndex = keyPath.IndexOf("REGISTRY\\", StringComparison.InvariantCultureIgnoreCase);
                
                if (rootKeyIndex == 0)
                    keyPath = keyPath.Substring(rootKeyIndex + 9);
                
                // replace machine with hklm
                if (keyPath[0] == 'M')
                {
                    // Replaces every occurrence of "MACHINE" in the path, not only the leading
                    // one, and the test on the first character is case-sensitive.
                    keyPath = keyPath.Replace("MACHINE", "hklm");
                }

                if (keyPath.ToLower().Contains("controlset"))
                {
                    var pattern = "ControlSet\\d{3}";
                    var replacement = "CurrentControlSet";
                    // The lower-case test lets any letter case through, but the pattern is
                    // case-sensitive and needs exactly three digits: "ControlSet002" becomes
                    // "CurrentControlSet", while "controlset002" is left as it is.
                    keyPath = Regex.Replace(keyPath, pattern, replacement);
                }
                
                // replace USER with hkcu
                if (keyPath[0] == 'U')
                {
                    // Only the exact placeholder segment shown in the literal is replaced; other
                    // user paths are left for the "USER" prefix rule at the end.
                    keyPath = keyPath.Replace("USER\\[{AppVCurrentUserSID}]", "hkcu");
                    if (keyPath.StartsWith("hkcu_Classes"))
                    {
                        keyPath = keyPath.Replace("hkcu_Classes", "hkcu\\Software\\Classes");
                    }

                    // A bare "USER" key becomes "hkcu" here, so it never reaches the "hku" rule
                    // below.
                    if (keyPath.Equals("USER", StringComparison.InvariantCultureIgnoreCase))
                        keyPath = "hkcu";
                }
            }

            // The first four characters are dropped whatever they are: "ABCD\Software" becomes
            // "hkcu\Software".
            if (userKey)
            {
                keyPath = keyPath.Substring(4);
                keyPath = keyPath.Insert(0, "hkcu");
            }

            // If both flags are set, both steps run in turn: "ABCD\X" becomes "hkcu\X", then this
            // step drops "hkcu" again and gives "hkcu\Software\Classes\X".
            if (userClassesKey)
            {
                keyPath = keyPath.Substring(4);
                keyPath = keyPath.Insert(0, @"hkcu\Software\Classes");
            }

            // Case-insensitive version of the earlier check, so it also handles this prefix in
            // other letter cases and in paths rewritten by the flags.
            if (keyPath.StartsWith("hkcu_Classes", StringComparison.InvariantCultureIgnoreCase))
            {
                keyPath = keyPath.Substring("hkcu_classes".Length);
                keyPath = keyPath.Insert(0, @"hkcu\Software\Classes");
            }

            // "DEFAULT\Software" becomes "hku\.DEFAULT\Software".
            if (keyPath.StartsWith("DEFAULT", StringComparison.InvariantCultureIgnoreCase))
            {
                keyPath = keyPath.Substring("DEFAULT".Length);
                keyPath = keyPath.Insert(0, @"hku\.DEFAULT");
            }

            // "USER\S-1-5-18\X" becomes "hku\S-1-5-18\X". These prefix rules run whether or not
            // the flags are set.
            if (keyPath.StartsWith("USER", StringComparison.InvariantCultureIgnoreCase))
            {
                keyPath = keyPath.Substring("USER".Length);
                keyPath = keyPath.Insert(0, @"hku");
            }

            return keyPath;
        }
        
        /// <summary>
        /// Joins strings with a '\0' after each one, so ["A", "B"] gives "A\0B\0". A null or empty
        /// collection gives "", and no extra final null is added.
        /// </summary>
        private static string StringArrayToMultiString(ICollection<string> stringArray)
        {
            StringBuilder multiString = new StringBuilder();

            if (stringArray == null)
                return multiString.ToString();

            foreach (var singleString in stringArray)
            {
                multiString.Append(singleString);
                multiString.Append('\0');
            }

            return multiString.ToString();
        }
        
        /// <summary>
        /// Get the structure from a byte array
        /// </summary>
        /// <param name="bytes">byte array to transform</param>
        /// <returns>the structure transformed from byte array</returns>
        private static T ByteArrayToStructure<T>(byte[] bytes) where T : struct
        {
            // Arrays shorter than the marshaled size are copied into a zero-filled buffer of that
            // size, so the read never runs past the data: a 6-byte array for a 10-byte struct gets
            // four zero bytes. Longer arrays are not trimmed; only the first structSize bytes are
            // read.
            var structSize = Marshal.SizeOf(typeof(T));
            if (bytes.Length < structSize)
            {
                var padded = new byte[structSize];
                Buffer.BlockCopy(bytes, 0, padded, 0, bytes.Length);
                bytes = padded;
            }

            // The array is pinned so its address stays fixed while PtrToStructure reads it, and
            // the handle is freed in finally even if marshaling throws.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T) Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Returns the ValueData of the first value whose name matches, ignoring case, or null when
        /// none matches, which callers replace with 0 or an empty string.
        /// </summary>
        private static object TryGetValue(RegistryKey sub, string v)
        {
            object value = null;
            foreach (var i in sub.Values)
            {
                if (i.ValueName.Equals(v, StringComparison.InvariantCultureIgnoreCase))
                {
                    value = i.ValueData;
                    break;
                }
            }

            return value;
        }
    }
}

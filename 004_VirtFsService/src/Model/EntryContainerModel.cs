/*
 * Turns captured file-system and registry entries into the flat MapEntry and RegistryEntry records
 * of CapFileStream. ExportCapEntries always returns two new lists and fills each one only when its
 * source list is set. AddMapEntries and AddRegEntries do the work for each entry, and
 * ObjectToByteArray turns registry value data into raw bytes. Every name size is the UTF-16 byte
 * count of the string with no terminator, so "C:\a" gives 8.
 */
using System.Collections.Specialized;
using System.Reflection;
using System.Resources;
using log4net;
using VirtFsService.CapSupport;
using VirtFsService.Properties;
using VirtFsService.Util.Native;
using VirtFsService.VirtualReg;
using static VirtFsService.CapSupport.CapFileStream;
using VirtFsService.Common.VirtualReg;

namespace VirtFsService.Model;

public class EntryContainerModel
{
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Either list may be null, and ExportCapEntries then leaves the matching output list empty.
    /// </summary>
    public IList<VirtualFsEntry> FsEntries { get; set; }
    public IList<VirtualRegKey> RegEntries { get; set; }

    /// <summary>
    /// Both outputs are created fresh on each call, so callers get empty lists rather than null
    /// when nothing was captured.
    /// </summary>
    public void ExportCapEntries(out List<RegistryEntry> regEntries, out List<MapEntry> mapEntries)
    {
        regEntries = new List<RegistryEntry>();
        mapEntries = new List<MapEntry>();

        if (RegEntries != null)
        {
            AddRegEntries(regEntries);
        }

        if (FsEntries != null)
        {
            AddMapEntries(mapEntries);
        }
    }

    /// <summary>
    /// Each usable entry becomes a soft-link mapping from Path to TargetPath, with kind Directory
    /// or File taken from entry.Directory.
    /// </summary>
    private void AddMapEntries(List<MapEntry> mapEntries)
    {
        foreach (var entry in FsEntries)
        {
            // Skip entries that have an empty path or target path.
            if (string.IsNullOrEmpty(entry.Path) || string.IsNullOrEmpty(entry.TargetPath))
            {
                Logger.Warn($"Entry path or target path was empty. Path: {entry.Path}, TargetPath: {entry.TargetPath}");
                // Skipped entries are only logged, and the rest of the list is still exported.
                continue;
            }

            var mapEntry = new MapEntry();
            mapEntry.orig_path = entry.Path;
            mapEntry.orig_path_size = (uint) System.Text.Encoding.Unicode.GetByteCount(mapEntry.orig_path);
            mapEntry.target_path = entry.TargetPath;
            mapEntry.target_size = (uint) System.Text.Encoding.Unicode.GetByteCount(mapEntry.target_path);
            mapEntry.link_kind = (uint) LinkKind.Soft;
            mapEntry.kind = entry.Directory ? (uint) MapKind.Directory : (uint) MapKind.File;
            mapEntries.Add(mapEntry);
        }
    }

    /// <summary>
    /// For each key, records go out in a fixed order: key security first, then a Create record for
    /// pure-virtual keys, then one SetValue record per updated value.
    /// </summary>
    private void AddRegEntries(List<RegistryEntry> regEntries)
    {
        // Handle security first since it is less troublesome at application launch/automation.
        var securedKeys = Settings.Default.SecuredRegKeys ?? new StringCollection();

        foreach (var key in RegEntries)
        {
            Logger.Debug($"Processing registry entry: {key.PathKey}.");
            
            // Fill key security information if it is separately protected. 
            foreach (var securedKey in securedKeys)
            {
                // The raw PathKey is matched against each configured name, ignoring case.
                if (securedKey.Equals(key.PathKey, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Debug(
                        $"Found secured key: {securedKey} in captured entries. Saving security information.");
                    try
                    {
                        var regEntry = new RegistryEntry();
                        regEntry.data_size = 0;
                        regEntry.data_type = 0;
                        regEntry.operation = (uint) RegOperationKind.SetKeySecurity;
                        regEntry.key_name = key.GetUserRegPath();
                        regEntry.key_name_size = (uint) System.Text.Encoding.Unicode.GetByteCount(regEntry.key_name);
                        // The DACL is read from the live registry key and can throw; the catch
                        // logs the error and the search goes on through the remaining configured
                        // names.
                        var tempBytes = key.GetRegistryKey().GetRegKeyDaclBytes();
                        regEntry.data_size = (ulong) tempBytes.Length;
                        regEntry.data_type = 0;
                        regEntry.data = tempBytes;
                        regEntries.Add(regEntry);
                        // Stopping after the first written record means a key listed twice in the
                        // settings still yields only one security record.
                        break;
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"Failed to create registry key security entry for key: {securedKey}. Error: {e.Message}");
                    }
                }
            }
            
            // Only pure-virtual keys get a Create record; other keys contribute only their
            // security and value records.
            if (key.PureVirtual)
            {
                var regEntry = new RegistryEntry();
                regEntry.data_size = 0;
                regEntry.data_type = 0;
                regEntry.operation = (uint) RegOperationKind.Create;
                regEntry.key_name = key.GetUserRegPath();
                regEntry.key_name_size = (uint) System.Text.Encoding.Unicode.GetByteCount(regEntry.key_name);
                regEntries.Add(regEntry);
            }

            foreach (var val in key.Values.Values)
            {
                Logger.Debug($"Processing key: {key.PathKey}. Value: {val.Name}");
                
                // Values not marked as updated are left out, so unchanged data is not exported
                // again.
                if (!val.Updated) continue;
           
                // Kind is stored as the registry data type, and data_size stays 0 when Data is
                // null or converts to null.
                var regEntry = new RegistryEntry();
                regEntry.data_size = 0;
                regEntry.data_type = (uint) val.Kind;
                regEntry.operation = (uint) RegOperationKind.SetValue;
                regEntry.key_name = key.GetUserRegPath();
                regEntry.value_name = val.Name;
                regEntry.key_name_size = (uint) System.Text.Encoding.Unicode.GetByteCount(regEntry.key_name);
                regEntry.value_name_size = (uint) System.Text.Encoding.Unicode.GetByteCount(regEntry.value_name);
                
                Logger.Debug($"New Reg Entry Created Key Name: {regEntry.key_name}");

                if (val.Data != null)
                {
                    Logger.Debug(
                        $"Processing value: {val.Name} data: {val.Data}. type: {val.Data?.GetType()}");
                    regEntry.data = ObjectToByteArray(val.Data);

                    if (regEntry.data != null)
                    {
                        regEntry.data_size = (ulong) regEntry.data.Length;
                    }
                }

                Logger.Debug($"Adding registry entry for: {regEntry.key_name}. Val name: {regEntry.value_name}. " +
                             $"Data size: {regEntry.data_size}. Data: {regEntry.data}.");

                // Exceptions from ObjectToByteArray are not caught in this loop, so they pass out
                // of ExportCapEntries.
                regEntries.Add(regEntry);
            }
        }
    }
    
    /// <summary>
    /// Converts a registry value object to its raw bytes, and null input gives null.
    /// </summary>
    public static byte[] ObjectToByteArray(object obj)
    {
        if (obj == null)
        {
            return null;
        }
        
        if (obj is byte[] bytes)
        {
            // The same array instance is returned, not a copy.
            return (byte[])bytes;
        }

        // For example, {"a","b"} gives 61 00 00 00 62 00 00 00 00 00: each string in UTF-16
        // followed by a two-byte null, then one more two-byte null.
        if (obj is string[] strings)
        {
            // Special handling for multi-string reg type (string[] -> REG_MULTI_SZ, \0 delimited).
            var multiSzBytes = new List<byte>();
            
            foreach (var strEntry in strings)
            {
                multiSzBytes.AddRange(System.Text.Encoding.Unicode.GetBytes(strEntry));
                multiSzBytes.AddRange(new byte[2] { 0, 0 });
            }
            
            // This final null ends the list, so an empty array gives just these two bytes.
            multiSzBytes.AddRange(new byte[2] { 0, 0 });
            return multiSzBytes.ToArray();
        }
        
        if (obj is string)
        {
            // Plain strings get no terminator, unlike the multi-string case.
            return System.Text.Encoding.Unicode.GetBytes(obj.ToString());
        }
        else
        {
            // Other types go to the BitConverter.GetBytes overload that takes exactly their
            // runtime type; for example, int 5 gives four bytes in machine byte order (05 00 00 00
            // on little-endian). Only types with such an overload, such as int, long, double or
            // bool, convert here.
            return
                typeof(BitConverter).GetMethod("GetBytes", new Type[] { obj.GetType() })
                    .Invoke(null, new object[] { obj }) as byte[];
        }
    }
}

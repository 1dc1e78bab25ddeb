using System.Collections.Concurrent;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security.AccessControl;
using System.Text.Json.Serialization;

namespace VirtFsService.Common.VirtualReg;

public class VirtualRegKey
{
    private string _userPath;
    /// <summary>
    /// Keyed by value name, ignoring case; the dictionary is built only when Values is first read.
    /// </summary>
    private readonly Lazy<ConcurrentDictionary<string, VirtualRegValue>> _lazyValues =
        new Lazy<ConcurrentDictionary<string, VirtualRegValue>>(() =>
            new ConcurrentDictionary<string, VirtualRegValue>(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Keyed by full child path, ignoring case; built on first access of SubKeys or SubKeyCount.
    /// </summary>
    private readonly Lazy<ConcurrentDictionary<string, VirtualRegKey>> _lazySubkeys =
        new Lazy<ConcurrentDictionary<string, VirtualRegKey>>(() =>
            new ConcurrentDictionary<string, VirtualRegKey>(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Cache for GetPathWithoutRoot, where empty means not yet computed; only the UserPath setter
    /// clears it.
    /// </summary>
    private string _pathNoRoot = string.Empty;

    /// <summary>
    /// Assigning UserPath through its setter also clears the cached root-less path.
    /// </summary>
    public VirtualRegKey()
    {
        SystemKeys = new List<VirtualRegKey>();
        LastEnumeratedValueIndex = 0;
        LastModifiedTime = DateTime.Now;
        UserPath = string.Empty;
    }



    public RegistryKey GetBaseKey(string userRegPath)
    {
        // Prefix tests ignore case, so "\REGISTRY\MACHINE\..." also maps to the 64-bit
        // HKEY_LOCAL_MACHINE view.
        if (userRegPath.StartsWith("\\registry\\machine", StringComparison.CurrentCultureIgnoreCase))
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }
        if (userRegPath.StartsWith("\\registry\\user", StringComparison.CurrentCultureIgnoreCase))
        {
            return RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        }
        // Any other path falls back to HKEY_LOCAL_MACHINE in the process's default view, not the
        // explicit 64-bit view used above.
        return Registry.LocalMachine;
    }

    /// <summary>
    /// Returns an empty string instead of null when UserPath is unset.
    /// </summary>
    public string GetUserRegPath()
    {
        if (string.IsNullOrEmpty(UserPath))
        {
            return string.Empty;
        }
        return UserPath;
    }

    /// <summary>
    /// Computed once and cached: "\registry\machine\software\x" gives "software\x". Changing
    /// PathKey later does not refresh the cache; only setting UserPath does.
    /// </summary>
    public string GetPathWithoutRoot()
    {
        if (!string.IsNullOrEmpty(_pathNoRoot))
        {
            return _pathNoRoot;
        }
        var path = PathKey;
        if (PathKey.StartsWith("\\registry\\machine", StringComparison.CurrentCultureIgnoreCase))
        {
            path = PathKey.Substring("\\registry\\machine".Length);
        }
        if (PathKey.StartsWith("\\registry\\user", StringComparison.CurrentCultureIgnoreCase))
        {
            path = PathKey.Substring("\\registry\\user".Length);
        }
        // Removes the separator left after the hive prefix. A bare "\registry\machine" yields an
        // empty string, which is recomputed on every call because empty means uncomputed.
        if (path.StartsWith("\\"))
        {
            path = path.Substring(1);
        }
        _pathNoRoot = path;
        return path;
    }
    
    /// <summary>
    /// Opens the real key with the given permission check and full-control rights, and returns the
    /// opened key's handle, or null when the key does not exist.
    /// </summary>
    public SafeRegistryHandle Open(RegistryKeyPermissionCheck desiredAccess)
    {
        var baseKey = GetBaseKey(PathKey);
        SafeRegistryHandle handle = null;
        var path = GetPathWithoutRoot();
        var subKey = baseKey.OpenSubKey(path, desiredAccess, RegistryRights.FullControl);
        if (subKey != null)
        {
            handle = subKey.Handle;
        }
        return handle;
    }
    
    /// <summary>
    /// The result is cached after the first call, even on failure. Access or disposal errors count
    /// as existing and set Exists, so a later call also returns true.
    /// </summary>
    public bool ExistsInRegistry()
    {
        if (ExistenceChecked)
        {
            return Exists;
        }
        try
        {
            var baseKey = GetBaseKey(PathKey);
            var path = GetPathWithoutRoot();
            var subKey = baseKey.OpenSubKey(path);
            if (subKey == null)
            {
                // Marks the key as existing only in the virtual layer. Exists is left unchanged,
                // and later calls return it.
                PureVirtual = true;
                return false;
            }
            subKey.Dispose();
            Exists = true;
            return true;
        }
        catch (ObjectDisposedException)
        {
            Exists = true;
            return true;
        }
        catch (System.Security.SecurityException)
        {
            Exists = true;
            return true;
        }
        finally
        {
            ExistenceChecked = true;
        }
    }

    /// <summary>
    /// CreateSubKey opens the key, or creates it when missing, writable down the subtree.
    /// </summary>
    public RegistryKey GetRegistryKey()
    {
        var baseKey = GetBaseKey(PathKey);
        var path = GetPathWithoutRoot();
        return baseKey.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None);
   }

    /// <summary>
    /// Builds new VirtualRegKey objects for the real child keys without touching SubKeys. An empty
    /// PathKey, a pure virtual key or a missing real key gives an empty list.
    /// </summary>
    public List<VirtualRegKey> GetRegistrySubKeys()
    {
        if (String.IsNullOrEmpty(PathKey) || PureVirtual)
        {
            return new List<VirtualRegKey>();
        }
        var subkeyList = new List<VirtualRegKey>();
        RegistryKey key = null;
        try
        {
            var baseKey = GetBaseKey(PathKey);
            var path = GetPathWithoutRoot();
            key = baseKey.OpenSubKey(path);
            if (key == null)
            {
                return subkeyList;
            }
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                // The child path uses the lower-cased name, while Name keeps the registry's
                // casing.
                var fullSubPath = RegistryPathCombine(PathKey, subKeyName.ToLower());
                var subKey = new VirtualRegKey();
                subKey.Name = subKeyName;
                subKey.PathKey = fullSubPath;
                subkeyList.Add(subKey);
            }
        }
        finally
        {
            key?.Close();
        }
        return subkeyList;
    }

    /// <summary>
    /// Merges real child keys into SubKeys by full path and leaves existing entries in place.
    /// PhysKeysImported is set after the merge and also for pure virtual keys, but not when PathKey
    /// is empty or the real key cannot be opened.
    /// </summary>
    public void ImportKeyListFromRegistry()
    {
        if (String.IsNullOrEmpty(PathKey))
        {
            return;
        }
        if (!PureVirtual)
        {
            RegistryKey key = null;
            try
            {
                var baseKey = GetBaseKey(PathKey);
                var path = GetPathWithoutRoot();
                key = baseKey.OpenSubKey(path);
                if (key == null)
                {
                    return;
                }
                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    var fullSubPath = RegistryPathCombine(PathKey, subKeyName);
                    if (!SubKeys.ContainsKey(fullSubPath))
                    {
                        var subKey = new VirtualRegKey();
                        subKey.Name = subKeyName;
                        subKey.PathKey = fullSubPath;
                        SubKeys[fullSubPath] = subKey;
                    }
                }
            }
            finally
            {
                key?.Close();
            }
        }
        PhysKeysImported = true;
    }

    /// <summary>
    /// Joins with a single separator: ("\registry\machine\software", "x") and
    /// ("\registry\machine\software\", "x") both give "\registry\machine\software\x".
    /// </summary>
    public static string RegistryPathCombine(string keyPath, string keyName)
    {
        var path = keyPath;
        if (!path.EndsWith("\\"))
        {
            path += "\\";
        }
        path += keyName;
        return path;
    }

    /// <summary>
    /// Returns null for an empty PathKey or an unknown value name. A stored value with DataGotten
    /// set returns its cached Data; otherwise the data is read live from the real key under the
    /// given name and is not stored.
    /// </summary>
    public object GetValueData(string valName)
    {
        if (String.IsNullOrEmpty(PathKey))
        {
            return null;
        }
        if (!Values.ContainsKey(valName.ToLower()))
        {
            return null;
        }
        RegistryKey key = null;
        var val = Values[valName.ToLower()];
        if (val.DataGotten == true)
        {
            return val.Data;
        }
        try
        {
            var baseKey = GetBaseKey(PathKey);
            var path = GetPathWithoutRoot();
            key = baseKey.OpenSubKey(path);
            if (key == null)
            {
                return null;
            }
            return key.GetValue(valName);
        }
        finally
        {
            key?.Close();
        }
    }

    public string Name { get; set; }
    public string PathKey { get; set; }
    public object Tag { get; set; }

    public string UserPath
    {
        get => _userPath;
        set
        {
            _pathNoRoot = string.Empty;
            _userPath = value;
        }
    }

    public bool ExistenceChecked { get; set; }
    public bool Exists { get; set; }
    public ConcurrentDictionary<string, VirtualRegValue> Values => _lazyValues.Value;
    [JsonIgnore]
    public ConcurrentDictionary<string, VirtualRegKey> SubKeys => _lazySubkeys.Value;
    [JsonIgnore]
    public List<VirtualRegKey> SystemKeys { get; set; }
    [JsonIgnore]
    public int LastEnumeratedValueIndex { get; set; }
    public bool PureVirtual { get; set; }
    [JsonIgnore]
    public bool PhysKeysImported { get; set; }
    [JsonIgnore]
    public bool ValuesImported { get; set; }
    [JsonIgnore]
    public bool FromCap { get; set; }
    public DateTime LastModifiedTime { get; set; }
    /// <summary>
    /// Reading this creates the SubKeys dictionary if it does not exist yet.
    /// </summary>
    public int SubKeyCount => SubKeys.Count;
}

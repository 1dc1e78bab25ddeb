using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Ninject.Extensions.Logging;
using static VirtFsService.CapSupport.CapFileStream;
using VirtFsService.Common.VirtualReg;

namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// The registry keys the service has written (a cap's entries added to a user's hive, under
    /// CurrentUserSid) and the sessions allowed to see them. The registry is Windows-only.
    /// </summary>
    public class VirtualRegManager : IVirtualRegManager
    {
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<int, int> _allowedSessions = new ConcurrentDictionary<int, int>();

        /// <summary>
        /// Keyed by the key's native path (\registry\machine\... or \registry\user\SID\...).
        /// </summary>
        private readonly ConcurrentDictionary<string, VirtualRegKey> _keys =
            new ConcurrentDictionary<string, VirtualRegKey>(StringComparer.OrdinalIgnoreCase);

        public List<string> IgnoredRegPaths { get; set; } = new List<string>();
        public List<string> IgnoredRegCreatePaths { get; set; } = new List<string>();
        public List<string> IgnoredProcesses { get; set; } = new List<string>();
        public List<string> IncludedProcesses { get; set; } = new List<string>();
        public List<string> StartedServices { get; set; } = new List<string>();
        public Dictionary<string, string> MergedRegKeys { get; set; } = new Dictionary<string, string>();
        public List<string> RegIsolationExcludes { get; set; } = new List<string>();
        public List<string> RegPassThroughRules { get; set; } = new List<string>();
        public List<string> IgnoredPlaybackRegValues { get; set; } = new List<string>();
        public List<string> IgnoredPlaybackRegKeys { get; set; } = new List<string>();

        /// <summary>
        /// The user whose hive HKCU entries go to.
        /// </summary>
        public string CurrentUserSid { get; set; }

        public VirtualRegManager(ILogger logger)
        {
            _logger = logger;
        }

        internal bool IsAllowedSession(int sessionId) => _allowedSessions.ContainsKey(sessionId);

        public void HandleLogon(int sessionId)
        {
            _allowedSessions.TryAdd(sessionId, sessionId);
            _logger.Debug($"Session: {sessionId} added to the registry allowed session list.");
        }

        public void RemoveAllowedSession(int sessionId)
        {
            _allowedSessions.TryRemove(sessionId, out _);
        }

        public void Stop(bool waitForCompletion)
        {
            _allowedSessions.Clear();
            _logger.Info($"Registry manager stopped with: {_keys.Count} keys.");
        }

        /// <summary>
        /// The keys, less those under a path excluded from micro isolation, ordered by path.
        /// </summary>
        public IList<VirtualRegKey> GetMicroIsolationEntries()
        {
            var excludes = RegIsolationExcludes ?? new List<string>();
            return _keys.Values
                .Where(key => !excludes.Any(exclude => key.PathKey.StartsWith(exclude, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(key => key.PathKey, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Applies one cap registry entry (HKCU\... to CurrentUserSid's hive, HKLM\... to the
        /// machine) and keeps the key it created or set.
        /// </summary>
        public void AddRegEntry(string capFilePath, RegistryEntry entry, int processId, int sessionId)
        {
            var key = new VirtualRegKey
            {
                PathKey = GetNativePath(entry.key_name),
                UserPath = entry.key_name,
                Name = entry.key_name.Split('\\').Last(),
                FromCap = true,
            };
            using var baseKey = key.GetBaseKey(key.PathKey);
            var path = key.GetPathWithoutRoot();
            switch ((RegOperationKind) entry.operation)
            {
                case RegOperationKind.Create:
                    baseKey.CreateSubKey(path)?.Dispose();
                    break;
                case RegOperationKind.SetValue:
                    var kind = (RegistryValueKind) entry.data_type;
                    var data = GetValueData(kind, entry.data ?? Array.Empty<byte>());
                    using (var regKey = baseKey.CreateSubKey(path))
                    {
                        regKey.SetValue(entry.value_name ?? string.Empty, data, kind);
                    }
                    key.Values[entry.value_name ?? string.Empty] =
                        new VirtualRegValue { Name = entry.value_name, Kind = (int) entry.data_type, Data = data };
                    break;
                case RegOperationKind.DeleteKey:
                    baseKey.DeleteSubKeyTree(path, false);
                    _keys.TryRemove(key.PathKey, out _);
                    return;
                case RegOperationKind.DeleteKeyValue:
                    using (var regKey = baseKey.OpenSubKey(path, true))
                    {
                        regKey?.DeleteValue(entry.value_name ?? string.Empty, false);
                    }
                    return;
                default:
                    _logger.Debug($"Registry operation: {entry.operation} on: {entry.key_name} is not applied to a user.");
                    return;
            }

            _keys.AddOrUpdate(key.PathKey, key, (_, existing) =>
            {
                foreach (var value in key.Values)
                {
                    existing.Values[value.Key] = value.Value;
                }
                return existing;
            });
            _logger.Debug($"Registry entry: {entry.key_name} of cap: {capFilePath} added to user: {CurrentUserSid}.");
        }

        private string GetNativePath(string keyName)
        {
            var parts = keyName.Split('\\', 2);
            var rest = parts.Length > 1 ? "\\" + parts[1] : string.Empty;
            switch (parts[0].ToUpperInvariant())
            {
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return $"\\registry\\user\\{CurrentUserSid}{rest}";
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return "\\registry\\machine" + rest;
                default:
                    return keyName;
            }
        }

        /// <summary>
        /// Cap data is the value's raw bytes; strings are UTF-16 with their terminators.
        /// </summary>
        private static object GetValueData(RegistryValueKind kind, byte[] data)
        {
            switch (kind)
            {
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    return Encoding.Unicode.GetString(data).TrimEnd('\0');
                case RegistryValueKind.MultiString:
                    return Encoding.Unicode.GetString(data).TrimEnd('\0').Split('\0');
                case RegistryValueKind.DWord:
                    return BitConverter.ToInt32(data, 0);
                case RegistryValueKind.QWord:
                    return BitConverter.ToInt64(data, 0);
                default:
                    return data;
            }
        }
    }
}

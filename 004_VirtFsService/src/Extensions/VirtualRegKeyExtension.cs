/*
 * Moves every registry key below a renamed key to its new path inside a shared concurrent
 * dictionary keyed by path. It first collects matching children into a separate list, then removes
 * each one, builds a replacement key with the rewritten path and copied values, inserts it and
 * reports it through renamedList. The key at oldPath itself is not touched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using NonBlocking;
using VirtFsService.VirtualReg;
using VirtFsService.Common.VirtualReg;

namespace VirtFsService.Extensions
{
    /// <summary>
    /// Contains methods to extend the functionality of a VirtualRegKey
    /// </summary>
    public static class VirtualRegKeyExtension
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void RenameChildKeys(this ConcurrentDictionary<string, VirtualRegKey> collection, string oldPath, string newPath, out List<VirtualRegKey> renamedList)
        {
            var childKeys = new List<VirtualRegKey>();

            renamedList = new List<VirtualRegKey>();

            Logger.Debug($"Locating child registry entries for key: {oldPath}.");
            // Children are gathered before any change, so the dictionary is not altered while it
            // is being walked.
            foreach (var r in collection)
            {
                // The prefix match includes the path separator, so a sibling whose name merely
                // starts with the same characters is not treated as a child.
                if (!r.Value.PathKey.Equals(oldPath, StringComparison.OrdinalIgnoreCase) && r.Value.PathKey.StartsWith(oldPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    childKeys.Add(r.Value);
                }
            }    
            
            Logger.Debug($"Located: {childKeys.Count} matching child keys for key: {oldPath}.");

            foreach (var k in childKeys)
            {
                string key = k.PathKey;

                // If another thread already removed this key, it is skipped and left out of
                // renamedList.
                collection.TryRemove(key, out VirtualRegKey removedKey);
                if (removedKey == null)
                {
                    Logger.Debug($"Unexpectedly couldn't remove child key: {key} from collection.");
                    continue;
                }

                Logger.Debug($"Constructing new path for child key: {key}.");
                // Escaping makes backslashes in oldPath literal; Replace rewrites every
                // case-insensitive match, so oldPath A\B with newPath A\C turns A\B\D into A\C\D.
                string v = Regex.Escape(oldPath);
                VirtualRegKey virtualRegKey = new VirtualRegKey()
                {
                    Name = k.Name,
                    PathKey = Regex.Replace(k.PathKey, v, newPath, RegexOptions.IgnoreCase)
                };

                // Copy values
                Logger.Debug($"Handling: {k.Values.Count} values.");
                foreach ( KeyValuePair<string,VirtualRegValue> kvp in k.Values)
                {
                    virtualRegKey.Values.TryAdd(kvp.Key, kvp.Value);
                }

                // TryAdd leaves an existing entry at the new path unchanged, yet the new key is
                // still added to renamedList.
                collection.TryAdd(virtualRegKey.PathKey, virtualRegKey);

                renamedList.Add(virtualRegKey);
                Logger.Debug($"Renamed key: {key} to {virtualRegKey.PathKey}.");
            }
        }
    }
}

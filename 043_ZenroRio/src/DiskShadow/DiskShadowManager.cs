using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ZenroRio.DiskShadow
{
    /// <summary>
    /// The shadows this sentinel serves, by local path (case ignored).
    /// </summary>
    public class DiskShadowManager : IDiskShadowManager
    {
        private readonly ConcurrentDictionary<string, IDiskShadow> _diskShadows = new(StringComparer.OrdinalIgnoreCase);

        public bool Add(IDiskShadow shadow) => _diskShadows.TryAdd(shadow.LocalPath, shadow);

        /// <summary>Removes and disposes the shadow; false when no shadow has that local path.</summary>
        public bool Delete(string localPath)
        {
            if (!_diskShadows.TryRemove(localPath, out var shadow))
            {
                return false;
            }

            (shadow as IDisposable)?.Dispose();
            return true;
        }

        public List<IDiskShadow> List() => _diskShadows.Values.ToList();
    }
}

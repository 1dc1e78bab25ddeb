/*
 * Decides whether the on-disk block cache for a shadowed disk is still valid by comparing the
 * shadow's last-modified ticks with the ticks stored at the previous check. On a mismatch or an
 * unreadable stored value it removes every cache entry whose key starts with the shadow's hash
 * key. It then records the new ticks so the next call compares against them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Caching;
using ZenroRio.Properties;
using log4net;

namespace ZenroRio.DiskShadow
{
    public partial class FileCacheManager : IFileCacheManager
    {
        /// <summary>
        /// Returns true only when the stored ticks equal the input ticks, or when the input ticks
        /// are 0, in which case nothing is compared or stored; e.g. stored 5 and input 7 clears the
        /// entries, saves 7 and returns false.
        /// </summary>
        public bool CheckShadowCache(IDiskShadow inputShadow)
        {
            var cacheUnchanged = false;

            if (inputShadow.LastModifiedTicks == 0)
            {
                Logger.Debug("Input ticks was 0, unable to determine if modifications have happened to disk. If issues arise, manually clear cache at: "
                    + Settings.Default.DiskShadowCachePath);

                return true;
            }
            
            Logger.Debug($"Checking local cache for modifications for shadow: [{inputShadow.Kind}] [{inputShadow.LocalPath}].");

            var lastModifiedCacheCheckKey = $"{inputShadow.HashKey}_LastModified";

            // For a composite key such as "a,b", the first part's key is the default, but any part
            // that already has a stored value wins, so a shadow whose parts were checked before
            // keeps comparing against that entry.
            if (inputShadow.HashKey.Contains(","))
            {
                Logger.Debug("Detected composite hash key. Determining if cache manager has last modified for any of them.");

                var parts = inputShadow.HashKey.Split(',');

                lastModifiedCacheCheckKey = $"{parts[0]}_LastModified";

                foreach (var part in parts)
                {
                    if (Cache[$"{part}_LastModified"] != null)
                    {
                        Logger.Debug($"Found existing key in cache. Will use: {part} has cache check key.");

                        lastModifiedCacheCheckKey = $"{part}_LastModified";
                        break;
                    }
                }

            }
            
            Logger.Debug($"Checking for key: {lastModifiedCacheCheckKey} in cache.");


            // A missing entry becomes -1L, which passes the long test below and, unless the input
            // ticks are also -1, counts as a change and triggers a clear.
            var lastModifiedTicksFromCache = Cache[lastModifiedCacheCheckKey] ?? -1L;

            Logger.Debug($"Got cache val type: [{lastModifiedTicksFromCache.GetType()}] value: [{lastModifiedTicksFromCache}].");

            if (lastModifiedTicksFromCache is long lastModifiedFromCache)
            {
                if (lastModifiedFromCache != inputShadow.LastModifiedTicks)
                {
                    ClearShadowCache(inputShadow);
                }
                else
                {
                    Logger.Debug("No modification detected. Last modified ticks match.");
                    cacheUnchanged = true;
                }
            }
            else
            {
                // We've found the cached value, but it's bad.
                Logger.Debug(
                    "Couldn't find previous last modified ticks in cache, but received a value. Assuming cache is bad and clearing.");

                ClearShadowCache(inputShadow);
            }

            Logger.Debug($"Saving last modified ticks for later comparison. Value: [{inputShadow.LastModifiedTicks}].");

            Cache[lastModifiedCacheCheckKey] = inputShadow.LastModifiedTicks;



            return cacheUnchanged;
        }



        /// <summary>
        /// Matches by prefix against the full hash key, which also removes other entries keyed from
        /// the same hash, such as the cached length and the cached blocks.
        /// </summary>
        void ClearShadowCache(IDiskShadow inputShadow)
        {
            Logger.Debug("Detected change in backing disk. Last modified ticks do not match. Clearing cache.");

            var keys = Cache.GetKeys();

            foreach (var key in keys)
            {
                if (key.StartsWith(inputShadow.HashKey))
                {
                    Cache.Remove(key, true);
                }
            }
        }

        // The default path (c:\DiskShadowData) names a Windows drive; elsewhere the cache goes to the temp folder.
        public FileCache Cache { get; set; } = new FileCache(Path.IsPathFullyQualified(Settings.Default.DiskShadowCachePath)
            ? Settings.Default.DiskShadowCachePath : Path.Combine(Path.GetTempPath(), "DiskShadowData"), false,
            TimeSpan.FromMinutes(Settings.Default.DiskShadowCacheCleanIntervalMinutes));
        static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}

/*
 * Translates Windows paths between their long and 8.3 short forms through native calls, and strips
 * driver prefixes from paths. Each translation is memoized in its own concurrent dictionary keyed
 * by the lowercased input, so repeated lookups that differ only in case skip the native call.
 * Failed lookups are not stored and are retried on the next request. GetLongPath returns the input
 * on failure and GetShortPath returns an empty string. GetCleanedDriverPath is pure string work
 * with no cache.
 */
using System;
using VirtFsService.Common.Util.Native;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using System.Collections.Concurrent;

namespace VirtFsService.Common.Util {
    public static class FsPath {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Both caches are static and shared by all threads; this class only adds entries and never
        /// removes them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> ShortCache = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, string> LongCache = new ConcurrentDictionary<string, string>();

        public static string GetLongPath(string shortPath) {

            if (string.IsNullOrEmpty(shortPath)) {
                return string.Empty;
            }

            // Lowercasing makes the cache case-insensitive: "C:\PROGRA~1" and "c:\progra~1" share
            // one entry.
            var cacheKey = shortPath.ToLower();
            if (LongCache.ContainsKey(cacheKey)) {
                return LongCache[cacheKey];
            }

            // The first call passes a zero-length buffer to learn the size needed; the native
            // function then returns the length including the terminating null, e.g. 23 for a
            // 22-character result.
            var longPathLength = 0;
            var longPathString = new StringBuilder(longPathLength);
            longPathLength = NativeMethods.GetLongPathName(shortPath, longPathString, longPathLength);
            // Zero means the call failed, for example because the path does not exist, so the
            // error code is logged and the input is handed back unchanged.
            if (longPathLength == 0) {
                Logger.Error("Error getting long path name for path: " + shortPath + ". Error: " + Marshal.GetLastWin32Error());
                return shortPath;
            }

            // The second call uses a buffer of the reported size; on success it returns the
            // character count without the null.
            longPathString = new StringBuilder(longPathLength);
            longPathLength = NativeMethods.GetLongPathName(shortPath, longPathString, longPathLength);

            if (longPathLength == 0) {
                Logger.Error("Error getting long path name for path after resize: " + shortPath + ". Error: " + Marshal.GetLastWin32Error());
                return shortPath;
            }
            LongCache[cacheKey] = longPathString.ToString();
            return LongCache[cacheKey];
        }

        public static string GetShortPath(string longPath) {
            if (string.IsNullOrEmpty(longPath)) {
                return string.Empty;
            }

            var cacheKey = longPath.ToLower();
            if (ShortCache.ContainsKey(cacheKey)) {
                return ShortCache[cacheKey];
            }

            // Starts with a buffer as long as the input; if that is too small, the native call
            // returns the size required instead of the path.
            var shortPathLength = (uint)longPath.Length;
            var shortPathString = new StringBuilder(longPath.Length);
            shortPathLength = NativeMethods.GetShortPathName(longPath, shortPathString, shortPathLength);

            if (shortPathLength == 0) {
                Logger.Error("Unexpected error getting short path for path: " + longPath + ". Error: " + Marshal.GetLastWin32Error());
                return string.Empty;
            }

            // A count no larger than the text now in the buffer means the first call fit, and the
            // result is returned directly. A larger count is the size the buffer needs, including
            // the null.
            if (shortPathLength <= shortPathString.Length) {
                return shortPathString.ToString();
            }

            // Retries with a buffer of exactly the requested size; only this branch stores the
            // result in the cache.
            shortPathString = new StringBuilder((int)shortPathLength);
            shortPathLength = NativeMethods.GetShortPathName(longPath, shortPathString, shortPathLength);
            if (shortPathLength != 0) {
                ShortCache[cacheKey] = shortPathString.ToString();
                return ShortCache[cacheKey];
            }

            Logger.Error("Unexpected error getting short path for path after buffer correction: " + longPath + ". Error: " + Marshal.GetLastWin32Error());
            return string.Empty;
        }

        /// <summary>
        /// A path as a driver reports it, made usable: the "\??\" and "\\?\" prefixes are taken
        /// off, so "\??\C:\Apps\a.exe" gives "C:\Apps\a.exe". Other paths are returned as given.
        /// </summary>
        public static string GetCleanedDriverPath(string driverPath) {
            if (string.IsNullOrEmpty(driverPath)) {
                return driverPath;
            }
            foreach (var prefix in new[] { @"\??\", @"\\?\" }) {
                if (driverPath.StartsWith(prefix, StringComparison.Ordinal)) {
                    return driverPath.Substring(prefix.Length);
                }
            }
            return driverPath;
        }
    }
}

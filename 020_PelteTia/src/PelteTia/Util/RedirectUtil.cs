using System;
using System.IO;

namespace PelteTia.Util
{
    /// <summary>
    /// Converts between an original path ("C:\App\a.dll") and its place under a capture root
    /// ("root\Volumes\C\App\a.dll").
    /// </summary>
    public static class RedirectUtil
    {
        /// <summary>
        /// The path up to its last separator: "C:\App\a.dll" gives "C:\App", "C:\App" gives "C:",
        /// and "C:" gives an empty string.
        /// </summary>
        public static string GetParentPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            var trimmed = path.TrimEnd('\\', '/');
            var index = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            return index <= 0 ? string.Empty : trimmed.Substring(0, index);
        }

        /// <summary>
        /// The root of a Windows path, as Path.GetPathRoot gives it on Windows: "C:\" for
        /// "C:\App", "\\server\share" for a share, empty for a relative path.
        /// </summary>
        public static string GetPathRoot(string path)
        {
            return System.Text.RegularExpressions.Regex.Match(path ?? string.Empty, @"^([A-Za-z]:\\?|\\\\[^\\]+\\[^\\]+|\\)").Value;
        }

        /// <summary>
        /// The original path of a redirected one: "R\Volumes\C\App" gives "C:\App". A path without
        /// "\Volumes\" comes back unchanged.
        /// </summary>
        public static string GetOriginalPath(string redirectPath)
        {
            var volumesIndex = redirectPath.IndexOf(@"\Volumes\", StringComparison.OrdinalIgnoreCase);
            if (volumesIndex == -1)
            {
                return redirectPath;
            }

            return redirectPath.Substring(volumesIndex + @"\Volumes\".Length).Insert(1, ":").Replace('/', '\\');
        }

        /// <summary>
        /// Where an original path lies under a capture root: "C:\App\a.dll" under "R" gives
        /// "R\Volumes\C\App\a.dll".
        /// </summary>
        public static string GetRedirectPath(string redirectRoot, string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                return string.Empty;
            }

            var path = sourcePath.StartsWith(@"\\?\") ? sourcePath.Substring(4) : sourcePath;
            return Path.Combine(redirectRoot, @"Volumes\" + path.Replace(":", string.Empty));
        }
    }
}

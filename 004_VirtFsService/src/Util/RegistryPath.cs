namespace VirtFsService.Util
{
    /// <summary>
    /// Paths of registry keys and files, split at their separators.
    /// </summary>
    public static class RegistryPath
    {
        /// <summary>
        /// The path up to its last separator: "C:\a\b.txt" gives "C:\a"; null when the path has none.
        /// </summary>
        public static string GetParentPath(string path)
        {
            var trimmed = path?.TrimEnd('\\', '/');
            var index = trimmed?.LastIndexOfAny(new[] { '\\', '/' }) ?? -1;
            if (index < 0)
            {
                return null;
            }

            return trimmed.Substring(0, index == 0 ? 1 : index);
        }
    }
}

using System.IO;

namespace garretec.cloud.io.Google
{
    /// <summary>
    /// Path rules for Google Storage paths; plain local paths fall through to System.IO.
    /// </summary>
    public class GooglePath : IGooglePath
    {
        public string GetDirectoryName(string path)
        {
            GoogleUtil.ParseKey(path, out var identifier, out var bucket, out var key);
            if (string.IsNullOrEmpty(identifier) && string.IsNullOrEmpty(bucket)) return Path.GetDirectoryName(path);

            string name = key.Replace(@"\", "/").TrimEnd('/');
            int slash = name.LastIndexOf('/');
            return GoogleUtil.ToSameAsInitialPath(slash < 0 ? "" : name.Substring(0, slash), path);
        }

        public string GetFileName(string path)
        {
            GoogleUtil.ParseKey(path, out var identifier, out var bucket, out var key);
            if (string.IsNullOrEmpty(identifier) && string.IsNullOrEmpty(bucket)) return Path.GetFileName(path);

            string name = key.Replace(@"\", "/");
            return name.Substring(name.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Only the object part of path2 is used; path1 decides identifier, bucket and separator.
        /// </summary>
        public string Combine(string path1, string path2)
        {
            GoogleUtil.ParseKey(path1, out var identifier, out var bucket, out var key1);
            GoogleUtil.ParseKey(path2, out _, out _, out var key2);
            if (string.IsNullOrEmpty(identifier) && string.IsNullOrEmpty(bucket)) return Path.Combine(path1, path2);

            string first = key1.Replace(@"\", "/").TrimEnd('/');
            string second = key2.Replace(@"\", "/").TrimStart('/');
            return GoogleUtil.ToSameAsInitialPath(first.Length == 0 ? second : first + "/" + second, path1);
        }

        public FileSystemCategory Category(string path) => FileSystemCategory.Cloud;

        public void Parse(string path, out string cloud, out string bucket, out string key)
        {
            cloud = GoogleUtil.GoogleIdentifierNoColon;
            GoogleUtil.ParseKey(path, out _, out bucket, out key);
        }
    }
}

/*
 * Path helpers for S3 paths. Each string method splits the path with S3Util.ParseKey and falls
 * back to System.IO.Path when neither identifier nor bucket is found. Otherwise it works on the
 * key alone, and GetDirectoryName and Combine rebuild the result in the input's style.
 */
using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;

using System.IO;

namespace garretec.cloud.io.AmazonS3
{
    public class S3Path : IS3Path
    {
        public string GetDirectoryName(string path)
        {
            S3Util.ParseKey(path, out string id, out string bucket, out string key);
            if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(bucket))
                return Path.GetDirectoryName(path);

            // Only apply Path.GetDirectoryName to the extracted key
            string parentDir = Path.GetDirectoryName(key);

            // Reconstruct with consistent separator
            return S3Util.ToSameAsInitialPath(parentDir, path);
        }

        public string GetFileName(string path)
        {
            S3Util.ParseKey(path, out string id, out string bucket, out string key);
            if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(bucket))
                return Path.GetFileName(path);

            // Only apply Path.GetFileName to the extracted key
            return Path.GetFileName(key);
        }

        public string Combine(string path1, string path2)
        {
            S3Util.ParseKey(path1, out string id, out string bucket, out string key);
            S3Util.ParseKey(path2, out _, out _, out string key2);

            if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(bucket))
                return Path.Combine(path1, path2);

            // Only apply Path.Combine to the extracted keys
            string combinedKey = Path.Combine(key, key2);

            // Reconstruct with proper format
            return S3Util.ToSameAsInitialPath(combinedKey, path1);
        }

        /// <summary>
        /// Every path, local ones included, is reported as Cloud.
        /// </summary>
        public FileSystemCategory Category(string path)
        {
            return FileSystemCategory.Cloud;
        }

        /// <summary>
        /// cloud is always "S3" whatever the prefix; a plain local path leaves bucket null.
        /// </summary>
        public void Parse(string path, out string cloud, out string bucket, out string key)
        {
            cloud = S3Util.S3IdentifierNoColon;
            S3Util.ParseKey(path, out _, out bucket, out key);
        }
    }
}

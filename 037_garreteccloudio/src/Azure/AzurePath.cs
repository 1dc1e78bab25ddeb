/*
 * Splits and joins Azure-style path strings without contacting storage. Each method first parses
 * the path with AzureUtil.ParseKey. A path with neither identifier nor container goes straight to
 * System.IO.Path. For an Azure path only the blob part is processed, and ToSameAsInitialPath then
 * restores the original identifier, container and separator style.
 */
using garretec.cloud.io.Azure;
using System.IO;

namespace garretec.cloud.io.Azure
{
    public class AzurePath : IAzurePath
    {
        public string GetDirectoryName(string path)
        {
            AzureUtil.ParseKey(path, out var identifier, out var containerName, out var outputBlobName);
            if (string.IsNullOrEmpty(identifier) && string.IsNullOrEmpty(containerName)) return Path.GetDirectoryName(path);

            string directoryName = Path.GetDirectoryName(outputBlobName);
            return AzureUtil.ToSameAsInitialPath(directoryName, path);
        }

        public string GetFileName(string path)
        {
            AzureUtil.ParseKey(path, out var identifier, out var containerName, out var outputBlobName);
            if (string.IsNullOrEmpty(identifier) && string.IsNullOrEmpty(containerName)) return Path.GetFileName(path);

            return Path.GetFileName(outputBlobName);
        }

        public string Combine(string path1, string path2)
        {
            AzureUtil.ParseKey(path1, out var identifier1, out var containerName1, out var outputBlobName1);
            // Only the blob part of path2 is used, so any identifier or container it carries is
            // dropped and the result takes the prefix of path1.
            AzureUtil.ParseKey(path2, out var _, out var _, out var outputBlobName2);
            if (string.IsNullOrEmpty(identifier1) && string.IsNullOrEmpty(containerName1)) return Path.Combine(path1, path2);

            string combined = Path.Combine(outputBlobName1, outputBlobName2);
            return AzureUtil.ToSameAsInitialPath(combined, path1);
        }

        public FileSystemCategory Category(string path) => FileSystemCategory.Cloud;

        /// <summary>
        /// cloud is always the colon-less identifier, and the identifier parsed from path is
        /// discarded.
        /// </summary>
        public void Parse(string path, out string cloud, out string bucket, out string key)
        {
            cloud = AzureUtil.AzureIdentifierNoColon;
            AzureUtil.ParseKey(path, out var _, out bucket, out key);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using garretec.cloud.io.AmazonS3;
using global::Google;
using global::Google.Cloud.Storage.V1;

namespace garretec.cloud.io.Google
{
    /// <summary>
    /// Presents a bucket as a folder tree: folders are name prefixes ending in "/", and an empty
    /// object named "folder/" stands for a folder created explicitly.
    /// </summary>
    public class GoogleDirectory : IGoogleDirectory
    {
        private readonly ILog _log;
        private GoogleCredential _credential;
        private GoogleConfiguration _configuration;

        public GoogleDirectory(GoogleCredential credential, GoogleConfiguration configuration, ILog log = null)
        {
            _credential = credential;
            _configuration = configuration;
            _log = log;
        }

        public void Credentials(GoogleCredential credential, GoogleConfiguration configuration = null)
        {
            _credential = credential;
            _configuration = configuration ?? _configuration;
        }

        public void Download(string sourcePath, string destPath)
        {
            GoogleUtil.Log(_log, "GoogleDirectory.Download", true, sourcePath, destPath);
            var (bucket, prefix) = Resolve(sourcePath);

            if (!Directory.Exists(destPath))
                Directory.CreateDirectory(destPath);

            foreach (var name in List(bucket, prefix).Where(x => !x.EndsWith("/")))
            {
                string relative = name.Substring(prefix.Length).Replace('/', Path.DirectorySeparatorChar);
                GoogleFile.Download(GoogleUtil.ToSameAsInitialPath(name, sourcePath), Path.Combine(destPath, relative), true, _credential);
            }
        }

        public void CreateDirectory(string path)
        {
            GoogleUtil.Log(_log, "GoogleDirectory.CreateDirectory", false, path);
            var (bucket, prefix) = Resolve(path);
            GoogleUtil.CreateClient(_credential).UploadObject(bucket, prefix, null, new MemoryStream());
        }

        public void Delete(string path)
        {
            Delete(path, false);
        }

        /// <summary>
        /// A non-recursive delete does nothing when the folder holds more than its own marker.
        /// </summary>
        public void Delete(string path, bool recursive)
        {
            GoogleUtil.Log(_log, "GoogleDirectory.Delete", false, path, recursive);
            var (bucket, prefix) = Resolve(path);
            var names = List(bucket, prefix);

            if (!recursive && names.Count > 1)
                return;

            var client = GoogleUtil.CreateClient(_credential);
            foreach (var name in names)
                client.DeleteObject(bucket, name);
        }

        public bool Exists(string path)
        {
            if (path == null) return false;
            if (path == string.Empty) return true;

            GoogleUtil.Log(_log, "GoogleDirectory.Exists", true, path);
            var (bucket, prefix) = Resolve(path);
            if (string.IsNullOrEmpty(prefix)) return true;

            return GoogleUtil.CreateClient(_credential).ListObjects(bucket, prefix).Any();
        }

        public string[] GetDirectories(string path) => GetDirectories(path, "*", SearchOption.TopDirectoryOnly);

        public string[] GetDirectories(string path, string searchPattern) => GetDirectories(path, searchPattern, SearchOption.TopDirectoryOnly);

        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            if (path == null) return null;

            GoogleUtil.Log(_log, "GoogleDirectory.GetDirectories", true, path, searchPattern, searchOption);
            var (bucket, prefix) = Resolve(path);

            // every folder above each object, relative to the folder asked for
            var folders = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var name in List(bucket, prefix))
            {
                string relative = name.Substring(prefix.Length);
                for (int slash = relative.IndexOf('/'); slash > 0; slash = relative.IndexOf('/', slash + 1))
                    folders.Add(relative.Substring(0, slash));
            }

            return Select(folders, searchPattern, searchOption, prefix, path);
        }

        public string[] GetFiles(string path) => GetFiles(path, "*", SearchOption.TopDirectoryOnly);

        public string[] GetFiles(string path, string searchPattern) => GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            if (path == null) return null;

            GoogleUtil.Log(_log, "GoogleDirectory.GetFiles", true, path, searchPattern, searchOption);
            var (bucket, prefix) = Resolve(path);

            var files = List(bucket, prefix).Where(x => !x.EndsWith("/")).Select(x => x.Substring(prefix.Length));
            return Select(files, searchPattern, searchOption, prefix, path);
        }

        public FileAttributes GetAttributes(string path) { throw new NotSupportedException(); }

        public void SetAttributes(string path, FileAttributes fileAttributes) { throw new NotSupportedException(); }

        /// <summary>
        /// Reads the folder's marker object, so a folder that only exists through the objects in
        /// it has no info and this throws.
        /// </summary>
        public FsDirectoryInfo GetInfo(string path)
        {
            GoogleUtil.Log(_log, "GoogleDirectory.GetInfo", true, path);
            var (bucket, prefix) = Resolve(path);
            var marker = GoogleUtil.CreateClient(_credential).GetObject(bucket, prefix);

            return new FsDirectoryInfo
            {
                CreationTimeUtc = marker.TimeCreatedDateTimeOffset?.UtcDateTime ?? DateTime.MinValue,
                FullName = GoogleUtil.ToSameAsInitialPath(prefix, path)
            };
        }

        public string GetRegion(string bucketName)
        {
            return string.Empty;
        }

        /// <summary>
        /// Lists the buckets of the credential's project.
        /// </summary>
        public List<string> GetBuckets(string initialPath)
        {
            GoogleUtil.Log(_log, "GoogleDirectory.GetBuckets", true, initialPath);
            string projectId = _credential?.JsonCredentialObject?.project_id;
            return GoogleUtil.CreateClient(_credential).ListBuckets(projectId).Select(x => x.Name).ToList();
        }

        private (string bucket, string prefix) Resolve(string path)
        {
            GoogleUtil.ParseKey(path, out _, out var bucket, out var key);
            return (string.IsNullOrEmpty(bucket) ? _credential.DefaultBucket : bucket, GoogleUtil.ToFolderPrefix(key));
        }

        private List<string> List(string bucket, string prefix)
        {
            return GoogleUtil.CreateClient(_credential).ListObjects(bucket, prefix).Select(x => x.Name).ToList();
        }

        /// <summary>
        /// Keeps the entries at the depth asked for whose last part matches the pattern, and turns
        /// them back into paths in the caller's form.
        /// </summary>
        private static string[] Select(IEnumerable<string> relatives, string searchPattern, SearchOption searchOption, string prefix, string path)
        {
            var pattern = new Regex(S3Util.WildcardToRegex(searchPattern ?? "*"), RegexOptions.IgnoreCase);
            return relatives
                .Where(x => x.Length > 0)
                .Where(x => searchOption == SearchOption.AllDirectories || !x.Contains('/'))
                .Where(x => pattern.IsMatch(x.Substring(x.LastIndexOf('/') + 1)))
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => GoogleUtil.ToSameAsInitialPath(prefix + x, path))
                .ToArray();
        }
    }
}

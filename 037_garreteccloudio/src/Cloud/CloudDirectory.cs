/*
 * Presents one directory API over S3, Azure, Google and local storage by choosing a backend for
 * each call from its path. Every operation except GetRegion and the Credentials overloads passes
 * its path through Route and forwards the same arguments unchanged to the chosen IDirectory, so
 * results and exceptions come straight from that backend. The four backends are injected once and
 * never replaced. Each Credentials overload hands settings to one cloud backend without going
 * through Route.
 */
using System.Collections.Generic;
using System.IO;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Win;

namespace garretec.cloud.io.Cloud {
    public class CloudDirectory : ICloudDirectory {

        /// <summary>
        /// Backends that Route picks from; set once in the constructor.
        /// </summary>
        private readonly IAzureDirectory  _azureDirectory;
        private readonly IGoogleDirectory _googleDirectory;
        private readonly IS3Directory     _s3Directory;
        private readonly IWinDirectory    _winDirectory;

        public CloudDirectory(
            IS3Directory     s3Directory,
            IAzureDirectory  azureDirectory,
            IGoogleDirectory googleDirectory,
            IWinDirectory    winDirectory) {

            _s3Directory     = s3Directory;
            _azureDirectory  = azureDirectory;
            _googleDirectory = googleDirectory;
            _winDirectory    = winDirectory;
        }

        /// <summary>
        /// Only S3 paths have a region here; any other path, local or cloud, returns null without
        /// consulting a backend.
        /// </summary>
        public string GetRegion(string path) {

            if (S3Util.IsS3(path)) {
                return _s3Directory.GetRegion(path);
            }

            return null;
        }

        /// <summary>
        /// Routed like the other calls, so for a path that matches no cloud check the request goes
        /// to the Win directory backend.
        /// </summary>
        public List<string> GetBuckets(string path) {
            IDirectory directory = Route(path);
            return directory.GetBuckets(path);
        }

        /// <summary>
        /// Routes on the source path only, so the source's backend also handles writing to
        /// destPath.
        /// </summary>
        public void Download(string sourcePath, string destPath) {
            IDirectory directory = Route(sourcePath);
            directory.Download(sourcePath, destPath);
        }

        public void CreateDirectory(string path) {
            IDirectory directory = Route(path);
            directory.CreateDirectory(path);
        }

        public void Delete(string path) {
            IDirectory directory = Route(path);
            directory.Delete(path);
        }

        /// <summary>
        /// Same routing as Delete(path); the recursive flag is passed through unchanged.
        /// </summary>
        public void Delete(string path, bool recursive) {
            IDirectory directory = Route(path);
            directory.Delete(path, recursive);
        }

        public bool Exists(string path) {
            IDirectory directory = Route(path);
            return directory.Exists(path);
        }

        public string[] GetDirectories(string path) {
            IDirectory directory = Route(path);
            return directory.GetDirectories(path);
        }

        public string[] GetDirectories(string path, string searchPattern) {
            IDirectory directory = Route(path);
            return directory.GetDirectories(path, searchPattern);
        }

        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption) {
            IDirectory directory = Route(path);
            return directory.GetDirectories(path, searchPattern, searchOption);
        }

        public string[] GetFiles(string path) {
            IDirectory directory = Route(path);
            return directory.GetFiles(path);
        }

        public string[] GetFiles(string path, string searchPattern) {
            IDirectory directory = Route(path);
            return directory.GetFiles(path, searchPattern);
        }

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption) {
            IDirectory directory = Route(path);
            return directory.GetFiles(path, searchPattern, searchOption);
        }

        public FileAttributes GetAttributes(string path) {
            IDirectory directory = Route(path);
            return directory.GetAttributes(path);
        }

        public void SetAttributes(string path, FileAttributes fileAttributes) {
            IDirectory directory = Route(path);
            directory.SetAttributes(path, fileAttributes);
        }

        public FsDirectoryInfo GetInfo(string path) {
            IDirectory directory = Route(path);
            return directory.GetInfo(path);
        }

        /// <summary>
        /// Configuration may be left null; it is passed as is to the S3 backend, which is
        /// configured regardless of any path.
        /// </summary>
        public void Credentials(S3Credential credential, S3Configuration configuration=null) {
            _s3Directory.Credentials(credential, configuration);
        }

        public void Credentials(AzureCredential credential, AzureConfiguration configuration=null) {
            _azureDirectory.Credentials(credential, configuration);
        }

        public void Credentials(GoogleCredential credential, GoogleConfiguration configuration=null) {
            _googleDirectory.Credentials(credential, configuration);
        }

        /// <summary>
        /// Checks run in a fixed order, S3 then Azure then Google, so a path matching several tests
        /// goes to the first match. Anything matching none falls to the local Win backend.
        /// </summary>
        private IDirectory Route(string path) {

            if (S3Util.IsS3(path)) {
                return _s3Directory;
            }

            if (AzureUtil.IsAzure(path)) {
                return _azureDirectory;
            }

            if (GoogleUtil.IsGoogle(path)) {
                return _googleDirectory;
            }

            return _winDirectory;
        }
    }
}

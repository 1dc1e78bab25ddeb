/*
 * Answers path questions for S3, Azure, Google and local paths by sending each call to the backend
 * picked from the path. The Is* checks call the static util classes directly, and IsCloud is true
 * when any of the three matches. GetDirectoryName, GetFileName, Combine, Category and Parse
 * forward to one IPath chosen by Route.
 */
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Win;

namespace garretec.cloud.io.Cloud {

    public class CloudPath : ICloudPath {
        private readonly IAzurePath  _azurePath;
        private readonly IGooglePath _googlePath;
        private readonly IS3Path     _s3Path;
        private readonly IWinPath    _winPath;

        public CloudPath(
            IS3Path     s3Path,
            IAzurePath  azurePath,
            IGooglePath googlePath,
            IWinPath    winPath) {

            _s3Path     = s3Path;
            _azurePath  = azurePath;
            _googlePath = googlePath;
            _winPath    = winPath;
        }

        public bool IsCloud(string path) {
            return IsS3(path) || IsAzure(path) || IsGoogle(path);
        }

        public bool IsS3(string path) {
            return S3Util.IsS3(path);
        }

        public bool IsAzure(string path) {
            return AzureUtil.IsAzure(path);
        }

        public bool IsGoogle(string path) {
            return GoogleUtil.IsGoogle(path);
        }

        public string GetDirectoryName(string path) {
            IPath p = Route(path);
            return p.GetDirectoryName(path);
        }

        public string GetFileName(string path) {
            IPath p = Route(path);
            return p.GetFileName(path);
        }

        /// <summary>
        /// Only path1 decides the backend, so combining a cloud base with a relative part follows
        /// that cloud's rules.
        /// </summary>
        public string Combine(string path1, string path2) {
            IPath p = Route(path1);
            return p.Combine(path1, path2);
        }

        public FileSystemCategory Category(string path) {
            IPath p = Route(path);
            return p.Category(path);
        }

        /// <summary>
        /// The three outputs are filled by the chosen backend.
        /// </summary>
        public void Parse(string path, out string cloud, out string bucket, out string key) {
            IPath p = Route(path);
            p.Parse(path, out cloud, out bucket, out key);
        }

        /// <summary>
        /// The order is S3, Azure, Google, then local, matching CloudFile and CloudDirectory, so
        /// all three agree on which backend owns a path.
        /// </summary>
        private IPath Route(string path) {

            if (S3Util.IsS3(path)) {
                return _s3Path;
            }

            if (AzureUtil.IsAzure(path)) {
                return _azurePath;
            }

            if (GoogleUtil.IsGoogle(path)) {
                return _googlePath;
            }

            return _winPath;
        }
    }
}

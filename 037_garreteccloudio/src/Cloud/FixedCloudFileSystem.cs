/*
 * Exposes one storage backend, fixed at construction according to which credentials are not their
 * Null* types. Directory, File and Path all forward to that backend. Because _fileSystem is
 * assigned only in Initialize, later Credentials calls reconfigure backends but never change which
 * one is exposed.
 */
using System.IO;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Win;

namespace garretec.cloud.io.Cloud {

    public class FixedCloudFileSystem : IFileSystem {

        private readonly AzureCredential  _azureCredential;
        private readonly IAzureFileSystem _azureFileSystem;
        private readonly GoogleCredential  _googleCredential;
        private readonly IGoogleFileSystem _googleFileSystem;
        private readonly S3Credential      _s3Credential;
        private readonly IS3FileSystem     _s3FileSystem;
        private readonly IWinFileSystem    _winFileSystem;
        /// <summary>
        /// The chosen backend; set once by Initialize from the constructor.
        /// </summary>
        private IFileSystem                _fileSystem;

        public FixedCloudFileSystem(
            IWinFileSystem     winFileSystem,
            IS3FileSystem      s3FileSystem,
            IAzureFileSystem   azureFileSystem,
            IGoogleFileSystem  googleFileSystem,
            S3Credential       s3Credential,
            AzureCredential    azureCredential,
            GoogleCredential   googleCredential) {

            _winFileSystem       = winFileSystem;
            _s3FileSystem        = s3FileSystem;
            _azureFileSystem     = azureFileSystem;
            _googleFileSystem    = googleFileSystem;
            _s3Credential        = s3Credential;
            _azureCredential     = azureCredential;
            _googleCredential    = googleCredential;
            Initialize();
        }

        public  IDirectory Directory {
            get {
                return _fileSystem.Directory;
            }
        }

        public IFile File {
            get {
                return _fileSystem.File;
            }
        }

        public IPath Path {
            get {
                return _fileSystem.Path;
            }
        }

        /// <summary>
        /// Configures the S3 backend whether or not it is the one exposed.
        /// </summary>
        public void Credentials(S3Credential credential, S3Configuration configuration=null) {
            _s3FileSystem.Credentials(credential, configuration);
        }

        public void Credentials(AzureCredential credential, AzureConfiguration configuration=null) {
            _azureFileSystem.Credentials(credential, configuration);
        }

        public void Credentials(GoogleCredential credential, GoogleConfiguration configuration=null) {
            _googleFileSystem.Credentials(credential, configuration);
        }

        /// <summary>
        /// Priority is S3, then Google, then Azure, unlike Route in CloudPath; the first credential
        /// that is not its Null* type wins, so real S3 and Azure credentials together select S3. A
        /// plain null reference also counts as not Null*, because `is` is false for null. When all
        /// three are Null*, the local Win file system is used.
        /// </summary>
        private void Initialize() {

            if (!(_s3Credential is NullS3Credential)) {
                _fileSystem = _s3FileSystem;
                return;
            }

            if (!(_googleCredential is NullGoogleCredential)) {
                _fileSystem = _googleFileSystem;
                return;
            }

            if (!(_azureCredential is NullAzureCredential)) {
                _fileSystem = _azureFileSystem;
                return;
            }

            _fileSystem = _winFileSystem;
        }
    }
}

/*
 * Combines four provider file systems behind the general interfaces, keeping only the providers
 * and building the composite views on demand.
 */
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;
using garretec.cloud.io.Azure;
using System.IO;

namespace garretec.cloud.io.Cloud
{
    public class CloudFileSystem : ICloudFileSystem
    {

        private readonly IS3FileSystem _s3FileSystem;
        private readonly IAzureFileSystem _azureFileSystem;
        private readonly IGoogleFileSystem _googleFileSystem;
        private readonly IWinFileSystem _winFileSystem;

        public CloudFileSystem(IS3FileSystem s3FileSystem, IAzureFileSystem azureFileSystem, IGoogleFileSystem googleFileSystem, IWinFileSystem winFileSystem)
        {
            _s3FileSystem = s3FileSystem;
            _azureFileSystem = azureFileSystem;
            _googleFileSystem = googleFileSystem;
            _winFileSystem = winFileSystem;
        }

        public IDirectory Directory
        {
            // A new CloudDirectory is built on every read, so two reads return different objects,
            // each made from whatever the providers return at that moment.
            get { return new CloudDirectory(_s3FileSystem.Directory, _azureFileSystem.Directory, _googleFileSystem.Directory, _winFileSystem.Directory); }
        }

        public IFile File
        {
            get { return new CloudFile(_s3FileSystem.File, _azureFileSystem.File, _googleFileSystem.File, _winFileSystem.File); }
        }

        public IPath Path
        {
            // As with the other two properties, a fresh composite is made per access, with no cast
            // of the provider members.
            get { return new CloudPath(_s3FileSystem.Path, _azureFileSystem.Path, _googleFileSystem.Path, _winFileSystem.Path); }
        }
    }
}

/*
 * Assembles one combined file system from four provider file systems. The constructor keeps each
 * provider and builds a CloudDirectory, CloudFile and CloudPath once from the providers'
 * Directory, File and Path members. The properties then return those same instances.
 */
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Win;

namespace garretec.cloud.io.Cloud {

    public class CloudFileSystem : ICloudFileSystem {

        public CloudFileSystem(
            IS3FileSystem     s3FileSystem,
            IAzureFileSystem  azureFileSystem,
            IGoogleFileSystem googleFileSystem,
            IWinFileSystem    winFileSystem) {

            S3FileSystem     = s3FileSystem;
            AzureFileSystem  = azureFileSystem;
            GoogleFileSystem = googleFileSystem;
            WinFileSystem    = winFileSystem;
            // Each provider member is cast to its specific interface, so a member that does not
            // implement it throws InvalidCastException here. A null provider throws as soon as its
            // Directory is read.
            Directory        = new CloudDirectory(   (IS3Directory)s3FileSystem.Directory,   (IAzureDirectory)azureFileSystem.Directory,   (IGoogleDirectory)googleFileSystem.Directory,   (IWinDirectory)winFileSystem.Directory);
            File             = new CloudFile(        (IS3File)s3FileSystem.File,             (IAzureFile)azureFileSystem.File,             (IGoogleFile)googleFileSystem.File,             (IWinFile)winFileSystem.File);
            Path             = new CloudPath(        (IS3Path)s3FileSystem.Path,             (IAzurePath)azureFileSystem.Path,             (IGooglePath)googleFileSystem.Path,             (IWinPath)winFileSystem.Path);
        }

        public ICloudDirectory      Directory { get; }
        public ICloudFile           File { get; }
        public ICloudPath           Path { get; }
        public IS3FileSystem        S3FileSystem { get; }
        public IAzureFileSystem     AzureFileSystem { get; }
        public IGoogleFileSystem    GoogleFileSystem { get; }
        public IWinFileSystem       WinFileSystem { get; }
    }
}

using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;

namespace garretec.cloud.io.Cloud
{
    /// <summary>
    /// Interface for interacting with Cloud.
    /// </summary>
    public interface ICloudFileSystem
    {
        /// <summary>
        /// Directory operations.
        /// </summary>
        ICloudDirectory Directory { get; }

        /// <summary>
        /// File operations.
        /// </summary>
        ICloudFile File { get; }

        /// <summary>
        /// Path operations.
        /// </summary>
        ICloudPath Path { get; }

        /// <summary>
        /// Amazon S3 operations
        /// </summary>
        public IS3FileSystem S3FileSystem { get; }

        /// <summary>
        /// Azure Blob Storage operations
        /// </summary>
        public IAzureFileSystem AzureFileSystem { get; }

        /// <summary> 
        /// Google Storage operations
        /// </summary>   
        public IGoogleFileSystem GoogleFileSystem { get; }

        /// <summary>
        /// Win operations
        /// </summary>
        public IWinFileSystem WinFileSystem { get; }
    }
}

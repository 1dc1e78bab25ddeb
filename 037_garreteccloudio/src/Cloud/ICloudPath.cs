using garretec.cloud.io;

namespace garretec.cloud.io.Cloud
{
    /// <summary>
    /// Interface for interacting with file system paths.
    /// </summary>
    public interface ICloudPath : IPath
    {
        /// <summary>
        /// Checks whether the path is a Cloud path.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>True if path is a Cloud path.</returns>
        bool IsCloud(string path);

        /// <summary>
        /// Checks whether the path is an Amazon S3 path.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>True if path is an Amazon S3 path.</returns>
        bool IsS3(string path);

        /// <summary>
        /// Checks whether the path is an Azure Blob Storage path.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>True if path is an Azure Blob Storage path.</returns>
        bool IsAzure(string path);

        /// <summary>
        /// Checks whether the path is a Google Storage path.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>True if path is a Google Storage path.</returns>
        bool IsGoogle(string path);
    }
}

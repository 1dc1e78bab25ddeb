namespace garretec.cloud.io.Azure
{
    /// <summary>
    /// Interface for interacting with Azure Blob Storage.
    /// </summary>
    public interface IAzureFileSystem : IFileSystem
    {
        /// <summary>
        /// Sets the Azure credential and optional configuration for the whole file system.
        /// </summary>
        void Credentials(AzureCredential credential, AzureConfiguration? configuration = null);
    }
}

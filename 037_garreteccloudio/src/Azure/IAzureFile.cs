namespace garretec.cloud.io.Azure
{
    /// <summary>
    /// Interface for working with individual files over Azure Blob Storage.
    /// </summary>
    public interface IAzureFile : IFile
    {
        /// <summary>
        /// Sets the Azure credential and optional configuration used by file operations.
        /// </summary>
        void Credentials(AzureCredential credential, AzureConfiguration? configuration = null);
    }
}

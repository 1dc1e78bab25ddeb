namespace garretec.cloud.io.Azure
{
    /// <summary>
    /// Interface for manipulating directories over Azure Blob Storage.
    /// </summary>
    public interface IAzureDirectory : IDirectory
    {
        /// <summary>
        /// Sets the Azure credential and optional configuration used by directory operations.
        /// </summary>
        void Credentials(AzureCredential credential, AzureConfiguration? configuration = null);
    }
}

namespace garretec.cloud.io.Azure
{
    /// <summary>
    /// Path rules for Azure Blob Storage paths (AZ://container/blob, az:container:blob).
    /// </summary>
    public interface IAzurePath : IPath
    {
    }
}

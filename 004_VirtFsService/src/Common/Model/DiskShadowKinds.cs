namespace VirtFsService.Common.Model
{
    /// <summary>
    /// Where a disk shadow's blocks come from (the same enum as ZenroRio's, 043).
    /// </summary>
    public enum DiskShadowKinds
    {
        S3,
        AzureBlob,
        GoogleCloud,
        Cifs,
        Composite
    }
}

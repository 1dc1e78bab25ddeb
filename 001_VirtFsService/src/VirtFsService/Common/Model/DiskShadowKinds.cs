namespace VirtFsService.Common.Model
{
    /// <summary>
    /// Backend kinds; Composite covers shadows whose hash key lists several parts split by commas.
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

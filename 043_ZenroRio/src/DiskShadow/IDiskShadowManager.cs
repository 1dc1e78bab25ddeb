using System.Collections.Generic;

namespace ZenroRio.DiskShadow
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

    public interface IDiskShadowManager
    {
        bool Add(IDiskShadow shadow);
        bool Delete(string localPath);
        List<IDiskShadow> List();
    }
}

using System.Collections.Generic;
using System.Runtime.Caching;

namespace ZenroRio.DiskShadow
{
    /// <summary>
    /// The on-disk block cache the shadows share, and the pre-cache jobs that fill it.
    /// </summary>
    public interface IFileCacheManager
    {
        FileCache Cache { get; set; }

        /// <summary>
        /// Shared limit in kilobits per second for jobs started with rate limiting; 0 is none.
        /// </summary>
        ulong RateLimitKbps { get; set; }

        bool CheckShadowCache(IDiskShadow inputShadow);

        /// <summary>Starts reading the blocks at the given offsets into the cache; returns the job id.</summary>
        string StartPreCache(IDiskShadow shadow, List<ulong> offsets, bool rateLimited);

        /// <summary>The job with this id, or null.</summary>
        PreCacheModel GetCacheModel(string jobId);

        List<PreCacheModel> GetCacheModels();
    }
}

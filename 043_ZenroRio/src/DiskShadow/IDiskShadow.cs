using System;
using System.Threading.Tasks;
using VirtFsService.Common.Caching;
using VirtFsService.Common.Model;

namespace ZenroRio.DiskShadow
{
    /// <summary>
    /// One remote disk seen through the block cache: its identity, size and block reads.
    /// </summary>
    public interface IDiskShadow
    {
        string LocalPath { get; }
        string RemotePath { get; }
        string BucketName { get; }
        string HashKey { get; }
        long RemoteSize { get; }
        long LastModifiedTicks { get; }
        DiskShadowKinds Kind { get; }

        /// <summary>In-memory block cache whose statistics GetShadowCacheInfo reports.</summary>
        LFUCache MemCache { get; }

        /// <summary>The block size the block fetcher reads and caches in.</summary>
        int BlockSize => Properties.Settings.Default.DiskShadowBlockSizeBytes;

        ShadowIoResults Read(long position, int bytesToRead);
        Task<ShadowIoResults> ReadAsync(long position, int bytesToRead);

        /// <summary>Shadows are read-only unless a kind says otherwise.</summary>
        Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite) =>
            throw new NotImplementedException();

        void ClearCache();
    }
}

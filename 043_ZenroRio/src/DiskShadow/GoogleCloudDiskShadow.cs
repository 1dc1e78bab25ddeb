/*
 * Exposes a Google Cloud Storage object as a read-only shadow disk: ShadowBlockFetcher splits
 * reads into fixed-size blocks, serves them from the shared file cache or calls back here to
 * download an inclusive byte range. The object's size is fetched once in the constructor, from the
 * cache when present, otherwise from object metadata. The hash of bucket name plus remote key
 * prefixes every cache key this shadow owns.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using GoogleStorage = Google.Cloud.Storage.V1;
using VirtFsService.Common.Model;
using ZenroRio.Properties;
using log4net;

namespace ZenroRio.DiskShadow
{
    public class GoogleCloudDiskShadow : IDiskShadow
    {
        /// <summary>
        /// Assignment order matters: GetLength, called last, reads _client, _fileCacheManager,
        /// HashKey, _bucket and RemotePath, so it must stay after them; it may also make a network
        /// call during construction.
        /// </summary>
        public GoogleCloudDiskShadow(IFileCacheManager cacheManager, string credentialJson, string localPath, string bucketName, string remoteKey, long lastModifiedTicks )
        {
            BucketName = bucketName;
            var cred = GoogleCredential.FromJson(credentialJson);

            _client = GoogleStorage.StorageClient.Create(cred);
            
            _bucket = bucketName;
            _localPath = localPath;
            // Bucket and remote key are joined with no separator before hashing.
            _key = bucketName + remoteKey;
            _fileCacheManager = cacheManager;
            RemotePath = remoteKey;
            HashKey = DiskShadowHelper.CalculateHash(_key);
            LastModifiedTicks = lastModifiedTicks;
            RemoteSize = GetLength();
        }

        public string BucketName { get; }
        public string HashKey { get; }
        public DiskShadowKinds Kind => DiskShadowKinds.GoogleCloud;
        public string LocalPath => _localPath;
        public string RemotePath { get; }
        public long RemoteSize { get; }
        public long LastModifiedTicks { get; }
        public VirtFsService.Common.Caching.LFUCache MemCache { get; } = new(0);
        readonly string _bucket;

        readonly GoogleStorage.StorageClient _client;
        readonly IFileCacheManager _fileCacheManager;

        readonly string _key;

        readonly string _localPath;

        /// <summary>
        /// Removes every cache entry whose key starts with HashKey, which covers block entries and
        /// the cached length.
        /// </summary>
        public void ClearCache()
        {
            var keys = _fileCacheManager.Cache.GetKeys();

            foreach (var key in keys)
            {
                if (key.StartsWith(HashKey))
                {
                    _fileCacheManager.Cache.Remove(key, false);
                }
            }
        }

        public ShadowIoResults Read(long position, int bytesToRead)
        {
            return ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager, fetchFunc:(rangeStart, rangeEnd) =>
            {
                // The MemoryStream wraps a fixed block-sized array, so the download fills it in
                // place and the whole array is returned; a final block shorter than the block size
                // comes back with trailing zero bytes, and the fetcher copies only the bytes
                // inside the object's size.
                var buffer = new byte[(int)Settings.Default.DiskShadowBlockSizeBytes];
                var stream = new MemoryStream(buffer);

                var options = new GoogleStorage.DownloadObjectOptions
                {
                    Range = new RangeHeaderValue(rangeStart, rangeEnd)
                };

                 _client.DownloadObject(_bucket, RemotePath, stream, options);

                return buffer;
            }, HashKey, RemoteSize, position, bytesToRead);
        }

        public async Task<ShadowIoResults> ReadAsync(long position, int bytesToRead)
        {
            // Runs the same synchronous block read on a thread-pool thread so callers can await
            // it.
            return await Task.Run(() => ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager, fetchFunc: (rangeStart, rangeEnd) =>
            {
                var buffer = new byte[(int)Settings.Default.DiskShadowBlockSizeBytes];
                var stream = new MemoryStream(buffer);

                var options = new GoogleStorage.DownloadObjectOptions
                {
                    Range = new RangeHeaderValue(rangeStart, rangeEnd)
                };


                _client.DownloadObject(_bucket, RemotePath, stream, options);


                return buffer;
            }, HashKey, RemoteSize, position, bytesToRead));
        }

        static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Concatenates hash key, position and count with no separators.
        /// </summary>
        string GetCacheKey(long position, int bytesToRead)
        {
            return $"{HashKey}{position}{bytesToRead}";
        }

        /// <summary>
        /// Returns the object's size, cached under "&lt;HashKey&gt;_Length"; a cached value of
        /// another type is ignored and refetched, and an object with no reported size yields 0
        /// without caching, so the fetcher then treats every read as past the end.
        /// </summary>
        long GetLength()
        {
            var lengthHashKey = $"{HashKey}_Length";

            var lengthFromCache = _fileCacheManager.Cache[lengthHashKey];

            if (lengthFromCache != null)
            {
                Logger.Debug($"Got cached length back. Type: {lengthFromCache.GetType()}.");

                if (lengthFromCache is long)
                {
                    Logger.Debug($"Returning cached length value: {(long)lengthFromCache}.");

                    return (long)lengthFromCache;
                }
            }
            
            var response = _client.GetObject(_bucket, RemotePath);

            if (response.Size != null)
            {
                var length = response.Size.Value;

                Logger.Debug(
                    $"Remote object: {_key}. Content-Length: {length}");

                _fileCacheManager.Cache[lengthHashKey] = (long)length;

                return (long)length;
            }

            return 0;
        }
    }
}

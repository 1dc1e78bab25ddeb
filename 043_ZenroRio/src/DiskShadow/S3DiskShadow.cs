using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using log4net;
using VirtFsService.Common.Caching;
using VirtFsService.Common.Model;
using ZenroRio.Properties;

namespace ZenroRio.DiskShadow
{
    /// <summary>
    /// Shadow of one object in an S3 bucket (or an S3-compatible service at AwsServiceUrl), read in
    /// fixed-size blocks through the shared file cache.
    /// </summary>
    public class S3DiskShadow : IDiskShadow
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly AmazonS3Client _client;
        private readonly IFileCacheManager _fileCacheManager;

        public S3DiskShadow(IFileCacheManager cacheManager, AWSCredentials credentials, string localPath, string bucketName,
            string remotePath, string region, long lastModifiedTicks, string awsServiceUrl)
        {
            var config = new AmazonS3Config();
            if (!string.IsNullOrEmpty(awsServiceUrl))
            {
                config.ServiceURL = awsServiceUrl;
                config.ForcePathStyle = true;
                if (!string.IsNullOrEmpty(region))
                {
                    config.AuthenticationRegion = region;
                }
            }
            else
            {
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
            }

            _client = new AmazonS3Client(credentials, config);
            _fileCacheManager = cacheManager;
            BucketName = bucketName;
            LocalPath = localPath;
            RemotePath = remotePath;
            // Bucket and key together identify the object, as for the Google shadow.
            HashKey = DiskShadowHelper.CalculateHash(bucketName + remotePath);
            LastModifiedTicks = lastModifiedTicks;
            RemoteSize = GetLength();
        }

        public string BucketName { get; }
        public string HashKey { get; }
        public DiskShadowKinds Kind => DiskShadowKinds.S3;
        public string LocalPath { get; }
        public string RemotePath { get; }
        public long RemoteSize { get; }
        public long LastModifiedTicks { get; }
        public LFUCache MemCache { get; } = new(0);

        public void ClearCache()
        {
            foreach (var key in _fileCacheManager.Cache.GetKeys())
            {
                if (key.StartsWith(HashKey))
                {
                    _fileCacheManager.Cache.Remove(key, false);
                }
            }
        }

        public ShadowIoResults Read(long position, int bytesToRead) =>
            ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager, FetchBlock, HashKey, RemoteSize, position, bytesToRead);

        public Task<ShadowIoResults> ReadAsync(long position, int bytesToRead) =>
            Task.Run(() => Read(position, bytesToRead));

        /// <summary>
        /// One block from the inclusive range; the tail past the object's end stays zero.
        /// </summary>
        private byte[] FetchBlock(long rangeStart, long rangeEnd)
        {
            var buffer = new byte[Settings.Default.DiskShadowBlockSizeBytes];
            var request = new GetObjectRequest
            {
                BucketName = BucketName,
                Key = RemotePath,
                ByteRange = new ByteRange(rangeStart, rangeEnd)
            };
            using var response = _client.GetObjectAsync(request).GetAwaiter().GetResult();
            using var stream = response.ResponseStream;
            var filled = 0;
            int read;
            while (filled < buffer.Length && (read = stream.Read(buffer, filled, buffer.Length - filled)) > 0)
            {
                filled += read;
            }

            return buffer;
        }

        private long GetLength()
        {
            var lengthKey = HashKey + "_Length";
            if (_fileCacheManager.Cache[lengthKey] is long cachedLength)
            {
                Logger.Debug($"Returning cached length value: {cachedLength}.");
                return cachedLength;
            }

            var metadata = _client.GetObjectMetadataAsync(BucketName, RemotePath).GetAwaiter().GetResult();
            var length = metadata.ContentLength;
            Logger.Debug($"Remote S3 object: {BucketName}/{RemotePath} is {length} bytes in size.");
            _fileCacheManager.Cache[lengthKey] = length;

            return length;
        }
    }
}

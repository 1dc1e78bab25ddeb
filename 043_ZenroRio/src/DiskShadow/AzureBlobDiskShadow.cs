/*
 * Presents one blob in an Azure storage container as a readable disk shadow. The constructor
 * connects to the container, derives a hash key from the container name and remote path, and
 * fetches the blob size. Read and ReadAsync pass ShadowBlockFetcher a callback that downloads one
 * block. The shared file cache manager holds the fetched blocks and the cached blob length.
 * ClearCache evicts everything filed under this shadow's hash key.
 */
namespace ZenroRio.DiskShadow {
    using System;
    using System.Reflection;
    using System.Threading.Tasks;
    using log4net;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using VirtFsService.Common.Model;

    using ZenroRio.Extensions;
    using ZenroRio.Properties;

    public class AzureBlobDiskShadow : IDiskShadow {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly CloudBlobContainer _container;
        private readonly IFileCacheManager _fileCacheManager;

        public string BucketName { get; }

        public string HashKey { get; }

        private string _lastCacheKey = string.Empty;

        public DiskShadowKinds Kind { get; } = DiskShadowKinds.AzureBlob;
        public VirtFsService.Common.Caching.LFUCache MemCache { get; } = new(0);

        public AzureBlobDiskShadow(IFileCacheManager cacheManager, string azureCredential, string containerName, string localPath,
            string remotePath, long lastModifiedTicks) {
            BucketName = containerName;
            ContainerName = containerName;
            LocalPath = localPath;
            RemotePath = remotePath;

            // A credential beginning with "http" in any letter case is taken as a SAS URL for the
            // container itself; anything else is parsed as a storage connection string.
            if (azureCredential.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                Logger.Debug("Using SAS url");
                _container = new CloudBlobContainer(new Uri(azureCredential));
            }
            else {
                Logger.Debug("Using full azure credential information");
                var azClient = CloudStorageAccount.Parse(azureCredential).CreateCloudBlobClient();
                _container = azClient.GetContainerReference(ContainerName);
            }

            _fileCacheManager = cacheManager;
            // HashKey is the prefix under which this shadow files its entries in the shared cache,
            // so ClearCache can find them by prefix.
            HashKey = DiskShadowHelper.CalculateHash(ContainerName + RemotePath);

            LastModifiedTicks = lastModifiedTicks;
            // This runs last because GetLength needs _container, _fileCacheManager and HashKey to
            // be set already.
            RemoteSize = GetLength();
        }

        #region Disk Shadow Properties
        public string ContainerName { get; }

        public string LocalPath { get; }

        public string RemotePath { get; }

        public long RemoteSize { get; }

        public long LastModifiedTicks { get; }
        #endregion

        public void ClearCache() {
            var cacheKeys = _fileCacheManager.Cache.GetKeys();
            foreach (var cacheKey in cacheKeys) {
                // The match is a plain prefix test, so the "_Length" entry from GetLength is
                // evicted along with any other key that starts with HashKey.
                if (cacheKey.StartsWith(HashKey))
                    _fileCacheManager.Cache.Remove(cacheKey, false);
            }
        }

        /// <summary>
        /// The callback always asks for DiskShadowBlockSizeBytes bytes starting at rangeStart and
        /// blocks until the download finishes; ShadowBlockFetcher receives HashKey and RemoteSize
        /// along with the caller's position and count.
        /// </summary>
        public ShadowIoResults Read(long position, int bytesToRead) {
            return ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager,
                (rangeStart, rangeEnd) => {
                    var blob = _container.GetBlockBlobReference(RemotePath);

                    var data = new byte[Settings.Default.DiskShadowBlockSizeBytes];
                    blob.DownloadRangeToByteArrayAsync(data, 0, rangeStart, Settings.Default.DiskShadowBlockSizeBytes,
                        null, new BlobRequestOptions { DisableContentMD5Validation = true }, null).GetAwaiter().GetResult();

                    return data;
                }, HashKey, RemoteSize, position, bytesToRead);
        }

        /// <summary>
        /// The same blocking fetch as Read, run on a thread pool thread so the caller can await it.
        /// </summary>
        public async Task<ShadowIoResults> ReadAsync(long position, int bytesToRead) {
            return await Task.Run(() => {
                return ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager,
                    (rangeStart, rangeEnd) => {
                        var blob = _container.GetBlockBlobReference(RemotePath);

                        var data = new byte[Settings.Default.DiskShadowBlockSizeBytes];
                        blob.DownloadRangeToByteArrayAsync(data, 0, rangeStart, Settings.Default.DiskShadowBlockSizeBytes,
                            null,new BlobRequestOptions {DisableContentMD5Validation = true }, null).GetAwaiter().GetResult();

                        return data;
                    }, HashKey, RemoteSize, position, bytesToRead);
            }
            );
        }

        /// <summary>
        /// The parts are joined with no separator, so a HashKey of "h", position 10 and count 4096
        /// give "h104096".
        /// </summary>
        private string GetCacheKey(long position, int bytesToRead)
        {
            return String.Format("{0}{1}{2}", HashKey, position, bytesToRead);
        }

        /// <summary>
        /// The length is read from the shared cache under HashKey + "_Length" when possible.
        /// Otherwise the blob's attributes are fetched and the size is stored for later instances.
        /// </summary>
        private long GetLength()
        {
            var remoteLengthKey = HashKey + "_Length";

            var cachedLength = _fileCacheManager.Cache[remoteLengthKey];
            if (cachedLength != null)
            {
                Logger.Debug(String.Format("Got cached length back. Type: {0}.", cachedLength.GetType()));
                // A cached value that is not a long is skipped: the size is fetched remotely and
                // the cache entry is overwritten.
                if (cachedLength is long)
                {
                    var retVal = (long)cachedLength;
                    Logger.Debug(String.Format("Returning cached length value: {0}.", retVal));
                    return retVal;
                }
            }

            var blob = _container.GetBlockBlobReference(RemotePath);
            blob.FetchAttributesAsync().GetAwaiter().GetResult();

            var length = blob.Properties.Length;
            Logger.Debug(String.Format("Remote Azure blob: {0} is {1} bytes in size.", RemotePath, length));

            _fileCacheManager.Cache[remoteLengthKey] = length;

            return length;
        }
    }
}

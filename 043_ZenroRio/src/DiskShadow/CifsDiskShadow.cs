/*
 * Exposes a file on a CIFS path as a read-only disk shadow. ShadowBlockFetcher splits each read
 * into fixed-size blocks, and each block is fetched with a positioned read on one shared
 * FileStream that opens lazily on first use. The file length and the hash-based cache key are
 * worked out once in the constructor and passed to every block fetch. After a read failure, the
 * lazy stream is replaced so the next access reopens the file. Writes and cache clearing throw
 * NotImplementedException.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Caching;
using System.Threading.Tasks;
using VirtFsService.Common.Model;

namespace ZenroRio.DiskShadow
{
    public class CifsDiskShadow : IDiskShadow
    {
        private IFileCacheManager _fileCacheManager;
        private bool _disposed = false;
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The file is opened on the first block read rather than in the constructor. The read
        /// paths swap in a new Lazy after errors to force a reopen.
        /// </summary>
        private Lazy<FileStream> _remoteStream;

        public string LocalPath { get; }
        public string RemotePath { get; }
        public string BucketName { get; }
        public string HashKey { get; set; }
        public long RemoteSize { get; }
        public long LastModifiedTicks { get; }
        public DiskShadowKinds Kind { get; } = DiskShadowKinds.Cifs;
        public VirtFsService.Common.Caching.LFUCache MemCache { get; } = new(0);

        public CifsDiskShadow(IFileCacheManager cacheManager, string remotePath, string localPath, long lastModifiedTicks = 0)
        {
            BucketName = "CIFS";
            _fileCacheManager = cacheManager;
            LocalPath = localPath;
            RemotePath = remotePath;
            // HashKey must be set before GetLength runs, because the cached length is stored under
            // a key built from it.
            HashKey = DiskShadowHelper.CalculateHash(RemotePath);
            LastModifiedTicks = lastModifiedTicks;
            RemoteSize = GetLength();

            Logger.Debug($"Opening remote path CIFS: {RemotePath}.");
            _remoteStream = new Lazy<FileStream>(() => new FileStream(RemotePath, FileMode.Open, FileAccess.Read, FileShare.Read));
            Logger.Debug($"Lazy remote stream: {RemotePath} created successfully.");
        }

        /// <summary>
        /// Most I/O failures are reported through ShadowIoResults.ReadError instead of being
        /// thrown.
        /// </summary>
        public ShadowIoResults Read(long position, int bytesToRead)
        {
            bool readError = false;
            // The callback captures readError, and it is copied onto the results only after the
            // whole fetch returns, so one failed block marks the entire read.
            var results = ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager, (rangeStart, rangeEnd) =>
            {
                // Each call allocates a full block of DiskShadowBlockSizeBytes and reads from
                // rangeStart. rangeEnd is not used, and the byte count returned by
                // RandomAccess.Read is ignored, so a block past the end of the file keeps trailing
                // zeros.
                var data = new byte[Properties.Settings.Default.DiskShadowBlockSizeBytes];
                try
                {
                    RandomAccess.Read(_remoteStream.Value.SafeFileHandle, data, rangeStart);
                }
                catch (IOException ex)
                {
                    // On a closed handle, the stream is rebuilt and the read retried once. An
                    // exception from that retry leaves this catch block and is not handled by the
                    // ones below.
                    if (ex.HResult == -2147024890) //ERROR_INVALID_HANDLE
                    {
                        Logger.Warn($"Detected closed handle for file: {RemotePath}. Attempting to re-open the file.");
                        _remoteStream = new Lazy<FileStream>(() => new FileStream(RemotePath, FileMode.Open, FileAccess.Read, FileShare.Read));
                        Logger.Info("Opened the remote file again.");
                        RandomAccess.Read(_remoteStream.Value.SafeFileHandle, data, rangeStart);
                    }
                    else
                    {
                        Logger.Error($"Got I/O exception reading from file: {RemotePath}. Error: {ex}. Hresult: {ex.HResult}.");
                        // Replacing the stream makes later reads reopen the file. This block comes
                        // back empty with readError set.
                        _remoteStream = new Lazy<FileStream>(() => new FileStream(RemotePath, FileMode.Open, FileAccess.Read, FileShare.Read));
                        readError = true;
                        return new byte[0];
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error reading remote disk. Error: {ex}. Reconstructing remote stream.");
                    _remoteStream = new Lazy<FileStream>(() => new FileStream(RemotePath, FileMode.Open, FileAccess.Read, FileShare.Read));
                    readError = true;
                    return new byte[0];
                }

                return data;
            }, HashKey, RemoteSize, position, bytesToRead);
            results.ReadError = readError;

            return results;
        }

        /// <summary>
        /// Runs the same block fetch on a thread-pool thread but has none of Read's reopen or
        /// error-flag handling, so any exception surfaces through the returned task.
        /// </summary>
        public async Task<ShadowIoResults> ReadAsync(long position, int bytesToRead)
        {
            return await Task.Run(() => ShadowBlockFetcher.ReadRemoteBlock(_fileCacheManager, (rangeStart, rangeEnd) =>
            {
                var data = new byte[Properties.Settings.Default.DiskShadowBlockSizeBytes];
                RandomAccess.Read(_remoteStream.Value.SafeFileHandle, data, rangeStart);

                return data;

            }, HashKey, RemoteSize, position, bytesToRead));
        }

        public Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite)
        {
            throw new NotImplementedException();
        }

        public void ClearCache()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Retrieves the length for the file, caching
        /// the value in the file cache to avoid a filesystem hit on subsequent calls.
        /// </summary>
        private long GetLength()
        {
            // For example, with HashKey "ab12" the length is cached under "ab12_Length".
            string filesizeKey = HashKey + "_Length";
            var cachedLength = _fileCacheManager.Cache[filesizeKey];
            if (cachedLength != null)
            {
                Logger.Debug($"Got cached length back. Type: {cachedLength.GetType()}.");
                // A cached value of any other type is ignored; the length is then read from the
                // file and overwrites the entry.
                if (cachedLength is long)
                {
                    long length = (long)cachedLength;
                    Logger.Debug($"Returning cached length value: {length}.");

                    return length;
                }
            }

            var fileInfo = new FileInfo(RemotePath);
            _fileCacheManager.Cache[filesizeKey] = fileInfo.Length;

            return fileInfo.Length;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag turns repeated calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_remoteStream != null)
                {
                    Logger.Debug($"Closing remote stream for path: {RemotePath}.");
                    // Reading Value creates the FileStream if no read has done so yet. Any failure
                    // while opening or closing is logged instead of thrown.
                    try { _remoteStream.Value?.Dispose(); }
                    catch (Exception ex) { Logger.Error($"Failed to dispose of remote stream. Error: {ex}"); }
                }
            }

            _disposed = true;
        }
    }
}

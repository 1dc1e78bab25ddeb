/*
 * Serves byte-range reads from a remote object by cutting the range into fixed-size blocks aligned
 * to multiples of the configured block size. Each block is looked up in the shared file cache
 * under a key built from the caller's hash key, block index and block size. On a miss the caller's
 * fetch function downloads the whole block, which is cached with an absolute expiry before the
 * needed slice is copied out. Results come back as ShadowIoResults, with Eof set only when the
 * read starts at or past the end of the object.
 */
using System;
using System.Reflection;
using System.Runtime.Caching;
using System.Text;
using ZenroRio.Properties;
using log4net;

namespace ZenroRio.DiskShadow
{
    public class BlockBufferItem
    {
        public byte[] Data { get; set; }

        public string BlockKey { get; set; }
    }

    /// <summary>
    /// Only Data, Eof and ReadCount are set by the fetcher below.
    /// </summary>
    public class ShadowIoResults
    {
        public byte[] Data { get; set; }

        public bool Eof { get; set; }

        public long ReadCount { get; set; }

        public long WriteCount { get; set; }

        public bool ReadError { get; set; }
    }

    public static class ShadowBlockFetcher
    {
        static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Read once when the class is first used; later changes to the setting are not seen here.
        /// </summary>
        static int _blockSize = Settings.Default.DiskShadowBlockSizeBytes;

        public static ShadowIoResults ReadRemoteBlock(IFileCacheManager cacheManager, Func<long, long, byte[]> fetchFunc, string keyHash, long remoteSizeBytes, long position, int bytesToRead)
        {
            try
            {
                // Clamps the request to the object's end; e.g. size 10000, position 9900 and 200
                // requested becomes 100, and a position at or past 10000 gives 0 or less and
                // returns an empty Eof result.
                if (position + bytesToRead > remoteSizeBytes)
                {
                    bytesToRead = Convert.ToInt32(remoteSizeBytes - position);

                    Logger.Debug($"To read bytes adjusted to: {bytesToRead} to avoid running over EOF.");

                    if (bytesToRead <= 0)
                    {
                        Logger.Debug("EOF reached. Not performing read operation.");

                        return new ShadowIoResults
                        {
                            Eof = true,
                            Data = new byte[0],
                            ReadCount = 0
                        };
                    }
                }


                var remainingBytesToRead = bytesToRead;
                var destinationDataIndex = 0;
                long bytesRead = 0;

                var data = new byte[bytesToRead];
                byte[] tempData = null;

                var currentBufferPosition = position;
                while (remainingBytesToRead > 0)
                {
                    // Block index for the current position; for non-negative positions this equals
                    // integer division, e.g. 10000 / 4096 gives block 2.
                    var currentBufferPointer =
                        (long)Math.Floor(currentBufferPosition / (decimal)_blockSize);

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug($"Current buffer pointer: {currentBufferPointer}. Current buffer position: {currentBufferPosition}. Hash key used: {keyHash}.");
                    }

                    // Key format is keyHash-<block index padded to 20 digits>-<block size padded
                    // to 10 digits>, e.g. "H-00000000000000000002-0000004096"; the block size in
                    // the key keeps blocks of different sizes apart, and the leading hash key lets
                    // a prefix clear remove them.
                    var chunkKeyBuilder = new StringBuilder(keyHash, keyHash.Length + 75);
                    chunkKeyBuilder.Append("-");
                    chunkKeyBuilder.Append(currentBufferPointer.ToString().PadLeft(20, '0'));
                    chunkKeyBuilder.Append("-");
                    chunkKeyBuilder.Append(_blockSize.ToString().PadLeft(10, '0'));


                    var cacheKey = chunkKeyBuilder.ToString();

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("CacheKey: " + cacheKey);
                    }

                    // The requested range is inclusive, so block 2 of 4096 bytes asks for 8192
                    // through 12287.
                    var requestRangeStart =
                        currentBufferPointer * _blockSize ;

                    var requestRangeEnd = (requestRangeStart + _blockSize) - 1;

                    // One less than the block length because of the inclusive end; only logged.
                    var blockSize = requestRangeEnd - requestRangeStart;

                    // Slice within the block: it starts at the position's offset and stops at the
                    // block end or when the request is satisfied; e.g. position 4000, 200 bytes,
                    // block 4096 gives 4000..4096 (96 bytes), then the next pass takes 0..104 of
                    // block 1.
                    var readStart = currentBufferPosition % _blockSize;
                    var readEnd = ((readStart + remainingBytesToRead) < _blockSize) ? (readStart + remainingBytesToRead) : (readStart + (_blockSize - readStart));
                    var readSize = readEnd - readStart;

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug($"Range start: {requestRangeStart}. Range end: {requestRangeEnd}. " +
                                     $"Range size: {blockSize}. Read start: {readStart}. Read end: {readEnd}. ReadSize: {readSize}.");
                    }

                    // Stops once the position in the object reaches its end.
                    if (currentBufferPosition >= remoteSizeBytes ||
                        readStart == readEnd)
                    {
                        Logger.Debug($"EOF: {readEnd}");

                        break;
                    }

                    var useCachedValue = false;

                    // A hit is taken as just the requested slice, which is why the cached branch
                    // below copies tempData whole from index 0.
                    tempData = cacheManager.Cache.GetBytes(cacheKey, readStart, (int)readSize);

                    if (tempData != null)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug($"Returning {tempData.Length} bytes from cache.");
                        }

                        useCachedValue = true;
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug($"Request range start: {requestRangeStart}. End: {requestRangeEnd}");
                            Logger.Debug(
                            $"Issuing request to get block. Position: {currentBufferPointer}. To Read: {_blockSize}.");
                        }
                        
                        tempData = fetchFunc(requestRangeStart, requestRangeEnd);

                        // An empty fetch is replaced by a zeroed block that is not cached, so the
                        // caller gets zeros for this range and a later read tries the download
                        // again.
                        if (tempData.Length == 0)
                        {
                            Logger.Error(
                                "There was a read error in fetching the remote block. Returning empty buffer and preventing cache.");

                            tempData = new byte[Settings.Default.DiskShadowBlockSizeBytes];
                        }
                        else
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug($"Request completed. Read: {tempData.Length} bytes from remote storage.");
                            }
                            cacheManager.Cache.Add(cacheKey, tempData, new CacheItemPolicy()
                            {
                                AbsoluteExpiration = DateTimeOffset.UtcNow.AddDays(Settings.Default.DiskShadowCacheExpirationDays)
                            });
                        }
                    }
                    

                    // A freshly fetched array holds the whole block, so the slice is taken at
                    // readStart here, unlike the cached case.
                    if (!useCachedValue)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug($"Buffer read start: {readStart}, Read end: {readEnd}");
                        }

                        Array.Copy(tempData, readStart, data, destinationDataIndex, readEnd - readStart);

                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug($"Buffer (cached) read start: {readStart}, Read end: {readEnd}");
                        }

                        Array.Copy(tempData, 0, data, destinationDataIndex, tempData.Length);
                    }

                    // All four counters advance by the same slice length, keeping the source
                    // position and destination index in step.
                    bytesRead += (readEnd - readStart);

                    currentBufferPosition += readEnd - readStart;

                    destinationDataIndex += (int)(readEnd - readStart);

                    remainingBytesToRead -= (int)(readEnd - readStart);

                    currentBufferPointer++;

                    if (currentBufferPosition > remoteSizeBytes)
                    {
                        Logger.Debug("EOF after block read");
                        break;
                    }

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug($"Current Buffer Position: {currentBufferPosition}. Dest Index: {destinationDataIndex}. " +
                              $"Remaining bytes: {remainingBytesToRead}. Buffer pointer: {currentBufferPointer}.");

                        Logger.Debug($"Remaining bytes: {remainingBytesToRead}.");
                    }
                }

                // Eof stays false here even when the read ended at the object's end; only the
                // early clamp path sets it.
                return new ShadowIoResults
                {
                    Data = data,
                    ReadCount = bytesRead
                };
            }
            catch (Exception ex)
            {
                // Exceptions from the cache or fetch function are logged and rethrown unchanged.
                Logger.Error($"Exception on read request. Error: {ex}");
                throw;
            }
        }

    }
}

/*
 * Presents several remote copies of the same disk as one shadow with ordered failover.
 * Construction checks that every backing reports the same size and last-modified ticks.
 * UpdateOrder then times a first-block read on each backing, rewrites Backings from fastest to
 * slowest, and drops the ones that fail. GetShadow picks the first backing in that order not yet
 * marked failed. Read, ReadAsync and WriteAsync mark a backing failed when it throws and retry
 * with the next, throwing once none remain. Within this class the failed set only ever grows.
 */
using log4net;
using ZenroRio.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using VirtFsService.Common.Model;

namespace ZenroRio.DiskShadow
{
    public class CompositeDiskShadow : IDiskShadow
    {
        private IFileCacheManager _cacheManager;
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Taken only by UpdateOrder, so concurrent reorders do not interleave their Clear and Add
        /// steps.
        /// </summary>
        private readonly object _orderLock = new object();

        /// <summary>
        /// Backings that threw during I/O, used as a set where key and value are the same object;
        /// GetShadow skips any backing found here.
        /// </summary>
        private ConcurrentDictionary<IDiskShadow, IDiskShadow> _failedIoShadows = new ConcurrentDictionary<IDiskShadow, IDiskShadow>();

        public List<IDiskShadow> Backings { get; set; } = new List<IDiskShadow>();

        public CompositeDiskShadow(IFileCacheManager cacheManager, string localPath, List<IDiskShadow> backingList)
        {
            Logger.Debug($"Composite disk shadow initializing. Backing count: {backingList.Count}.");
            _cacheManager = cacheManager;
            BucketName = string.Join(",", backingList.Select(b => b.BucketName ?? ""));
            // The caller's list is kept by reference, so UpdateOrder's Clear and Add rewrite that
            // same list.
            Backings = backingList;
            if (!Backings.Any() || Backings.Count < 1)
            {
                throw new ZenroRioException("Cannot create a composite disk shadow with fewer than (1) backings specified.");
            }

            RemotePath = string.Join(",", Backings.Select(b => b.RemotePath ?? ""));
            LocalPath = localPath;
            Kind = DiskShadowKinds.Composite;
            // The first backing sets the expected size and ticks, and the loop below rejects any
            // backing that differs. For example, sizes 10,737,418,240 and 10,737,418,241 stop
            // construction.
            RemoteSize = Backings.First().RemoteSize;
            LastModifiedTicks = Backings.First().LastModifiedTicks;
            foreach (var shadow in Backings)
            {
                if (shadow.RemoteSize != RemoteSize)
                {
                    throw new ZenroRioException("File sizes for all remote disks must match exactly. "
                                                               + $"[{shadow.Kind}][{shadow.RemotePath}] size: {shadow.RemoteSize} is different.");
                }

                if (shadow.LastModifiedTicks != LastModifiedTicks)
                {
                    throw new ZenroRioException("Last modified ticks for all remote disks must match exactly. "
                                                               + $"[{shadow.Kind}][{shadow.RemotePath}] size: {shadow.LastModifiedTicks} is different.");
                }
            }
            // The combined key is the backing keys joined by commas in the order given, before
            // UpdateOrder reorders Backings.
            HashKey = string.Join(",", backingList.Select(b => b.HashKey));
            UpdateOrder();
        }

        public string BucketName { get; }
        public string HashKey { get; }
        public DiskShadowKinds Kind { get; }
        public string LocalPath { get; }
        public string RemotePath { get; }
        public long RemoteSize { get; }
        public long LastModifiedTicks { get; }
        public VirtFsService.Common.Caching.LFUCache MemCache { get; } = new(0);

        public void ClearCache()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Read the underlying shadow implementation which handles bytes from the provided range.
        /// </summary>
        public ShadowIoResults Read(long position, int bytesToRead)
        {
            // Each pass tries the current best backing, and an exception marks it failed and
            // loops. With backings [B, A] where B throws, the second pass reads from A. If A also
            // throws, GetShadow returns null and the loop ends by throwing.
            while (true)
            {
                var readSelector = GetShadow();
                if (readSelector == null)
                {
                    throw new ZenroRioException("Could not find any available disk shadow"
                                                +  " which could handle I/O operation. Unable to proceed.");
                }

                try
                {
                    Logger.Debug($"Reading from composite backing: [{readSelector.Kind}] [{readSelector.RemotePath}].");
                    return readSelector.Read(position, bytesToRead);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Failed to read from backing: [{readSelector.Kind}] [{readSelector.RemotePath}]. Error: {ex}");
                    _failedIoShadows.TryAdd(readSelector, readSelector);
                    Logger.Info("Retrying read i/o operation with another backing after failure was recorded.");
                }
            }
        }

        /// <summary>
        /// Read the underlying shadow implementation which handles bytes from the provided range.
        /// </summary>
        public async Task<ShadowIoResults> ReadAsync(long position, int bytesToRead)
        {
            // Same failover loop as Read, awaiting each backing's ReadAsync so that a faulted task
            // is caught here and moves on to the next backing.
            while (true)
            {
                var readSelector = GetShadow();
                if (readSelector == null)
                {
                    throw new ZenroRioException("Could not find any available disk shadow"
                                                + " which could handle I/O operation. Unable to proceed.");
                }

                try
                {
                    Logger.Debug($"Reading from composite backing: [{readSelector.Kind}] [{readSelector.RemotePath}].");
                    return await readSelector.ReadAsync(position, bytesToRead);
                }
                catch (Exception)
                {
                    Logger.Error($"Failed to read from backing: [{readSelector.Kind}] [{readSelector.RemotePath}].");
                    _failedIoShadows.TryAdd(readSelector, readSelector);
                    Logger.Info("Retrying read i/o operation with another backing after failure was recorded.");
                }
            }
        }

        /// <summary>
        /// Measure the time each backing takes to read
        /// its first block and order the backings from
        /// fastest to slowest, dropping those that fail.
        /// </summary>
        public void UpdateOrder()
        {
            lock (_orderLock)
            {
                var list = new List<Tuple<IDiskShadow, TimeSpan>>();
                foreach (var backing in Backings)
                {
                    var stopWatch = new Stopwatch();
                    stopWatch.Start();

                    Logger.Debug($"Testing remote latency for backing: [{backing.Kind}] [{backing.BucketName}] [{backing.RemotePath}].");
                    var blocksize = Properties.Settings.Default.DiskShadowBlockSizeBytes;
                    // The key the block fetcher uses for block 0.
                    var key = CacheKey.GetKey(backing.HashKey, 0, blocksize);
                    // Any cached block 0 is removed first so the timing covers a real remote
                    // fetch, not a cache hit.
                    var currentCacheValue = _cacheManager.Cache.Get(key);
                    if (currentCacheValue != null)
                    {
                        Logger.Debug("Clearing existing block cache temporarily to ensure speed test is accurate.");
                        _cacheManager.Cache.Remove(key);
                    }

                    try
                    {
                        var readTask = backing.ReadAsync(0, blocksize);
                        // This is a blocking wait, so a failure from the read arrives wrapped in
                        // AggregateException, the only type caught here.
                        readTask.Wait();
                    }
                    catch (AggregateException ex)
                    {
                        Logger.Error($"Exception caught while testing " +
                                     $"read speed for backing: [{backing.Kind}] [{backing.RemotePath}]. Error: {ex}. " +
                                     $"This backing will not be included in composite disk shadow.");
                        // The removed block is put back only if the failed read did not leave a
                        // new value in its place.
                        if (_cacheManager.Cache[key] == null && currentCacheValue != null)
                        {
                            Logger.Debug("Readding existing cache value to cache after test error.");
                            _cacheManager.Cache[key] = currentCacheValue;
                        }
                        // Skipping adds no tuple, so this backing is left out of the rebuilt
                        // Backings and is not tried afterwards.
                        continue;
                    }
                    stopWatch.Stop();
                    Logger.Debug($"Elapsed time to read a block: {stopWatch.Elapsed.TotalSeconds} seconds.");
                    list.Add(new Tuple<IDiskShadow, TimeSpan>(backing, stopWatch.Elapsed));
                }

                if (list.Count < 1)
                {
                    throw new ZenroRioException("After performance testing there are no longer any backings left. Unable to proceed.");
                }

                // Sorted ascending by elapsed time. Reads of 0.8 s for A and 0.2 s for B give
                // Backings [B, A], so GetShadow prefers B.
                var sortedOrder = list.OrderBy(tuple => tuple.Item2);
                Backings.Clear();
                foreach (var sorted in sortedOrder)
                {
                    Logger.Debug($"Adding backing: [{sorted.Item1.Kind}] " +
                                    $"[{sorted.Item1.RemotePath}] in position: [{Backings.Count}].");
                    Backings.Add(sorted.Item1);
                }
            }
        }

        public async Task<ShadowIoResults> WriteAsync(byte[] writeBuffer, long position, int bytesToWrite)
        {
            while (true)
            {
                // The first healthy backing acts as primary, and its result is what the caller
                // gets back.
                var readSelector = GetShadow();
                if (readSelector == null)
                {
                    throw new ZenroRioException("Could not find any available disk shadow which could handle I/O operation. Unable to proceed.");
                }

                try
                {
                    var result = await readSelector.WriteAsync(writeBuffer, position, bytesToWrite);
                    // Copy the write to every other healthy backing so later failover reads stay consistent.
                    foreach (var backing in Backings.ToList())
                    {
                        if (backing == readSelector || _failedIoShadows.ContainsKey(backing))
                        {
                            continue;
                        }

                        try
                        {
                            await backing.WriteAsync(writeBuffer, position, bytesToWrite);
                        }
                        catch (Exception mirrorEx)
                        {
                            Logger.Error($"Failed to write to backing: [{backing.Kind}] [{backing.RemotePath}]. " +
                                             $"It will not be used for further i/o. Error: {mirrorEx}");
                            _failedIoShadows.TryAdd(backing, backing);
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Only a primary failure lands here. It marks the primary failed, and the loop
                    // retries the whole write on the next healthy backing, throwing once none
                    // remain.
                    Logger.Error($"Failed to write to backing: [{readSelector.Kind}] [{readSelector.RemotePath}]. " +
                                     $"Failing over to other backing if present. Error: {ex}");
                    _failedIoShadows.TryAdd(readSelector, readSelector);
                }
            }
        }

        /// <summary>
        /// Returns the first backing, in Backings order, that is absent from the failed set, or
        /// null when all have failed. For example, with [B, A] and only B failed, it returns A.
        /// </summary>
        private IDiskShadow GetShadow()
        {
            foreach (var backing in Backings)
            {
                IDiskShadow failedShadow;
                _failedIoShadows.TryGetValue(backing, out failedShadow);
                if (failedShadow == null)
                {
                    return backing;
                }
            }

            return null;
        }
    }
}

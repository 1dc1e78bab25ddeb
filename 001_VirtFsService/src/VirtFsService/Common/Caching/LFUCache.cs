/*
 * Size-bounded block cache keyed by string id that evicts the block with the lowest access count,
 * breaking ties by last access time. A dictionary holds the live nodes and a priority queue orders
 * them for eviction. Queued priorities cannot change, so each hit makes a new priority object and
 * queues the node again, which leaves its older entries stale. Eviction skips stale entries as it
 * dequeues, and the queue is rebuilt from the dictionary once it holds more than twice as many
 * entries as the cache. A ReaderWriterLockSlim serializes every change to the dictionary, queue,
 * size and counters.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VirtFsService.Common.Caching
{
    public class Block
    {
        public byte[] Data { get; set; }
    }

    public class BlockNode
    {
        public string BlockId { get; set; }

        public Block Block { get; set; }

        public BlockNodePriority Priority { get; set; } = new();
    }

    /// <summary>
    /// Replaced, never mutated, on each hit, so reference identity tells a queued priority apart
    /// from the node's current one.
    /// </summary>
    public class BlockNodePriority
    {
        public ulong Frequency { get; set; }

        public DateTime LastAccess { get; set; }
    }

    public class BlockNodePriorityComparer : IComparer<BlockNodePriority>
    {
        /// <summary>
        /// On equal frequency the later LastAccess sorts lower: of two count-1 blocks touched at
        /// 10:00 and 10:05, the 10:05 one is dequeued first.
        /// </summary>
        public int Compare(BlockNodePriority x, BlockNodePriority y)
        {
            var frequencyComparison = x.Frequency.CompareTo(y.Frequency);
            if (frequencyComparison == 0)
            {
                return y.LastAccess.CompareTo(x.LastAccess);
            }
            return frequencyComparison;
        }
    }

    public class LFUCache
    {
        private readonly ulong _maxSizeBytes;
        private readonly Dictionary<string, BlockNode> _cache;
        private ulong _currentSizeInBytes;
        private readonly ReaderWriterLockSlim _rwLock = new();

        public ulong CacheHits { get; set; }
        public ulong CacheMisses { get; set; }
        public ulong MaxSizeBytes => _maxSizeBytes;

        /// <summary>
        /// Priorities are captured at enqueue time; a hit in GetBlock gives the node a new priority
        /// object and queues it again, and entries whose priority is no longer current are skipped.
        /// </summary>
        private PriorityQueue<BlockNode, BlockNodePriority> _minHeap =
            new(new BlockNodePriorityComparer());

        public LFUCache(ulong maxSizeInMiB)
        {
            // 64 MiB gives 67,108,864 bytes; only the lengths of block data arrays count against
            // it.
            _maxSizeBytes = maxSizeInMiB * 1024 * 1024;
            _cache = new Dictionary<string, BlockNode>();
            _currentSizeInBytes = 0;
        }

        public Block GetBlock(string blockId)
        {
            // Only one thread can hold the upgradeable lock, so the counter updates cannot race;
            // the write lock is taken only on a hit.
            _rwLock.EnterUpgradeableReadLock();
            try
            {
                if (!_cache.TryGetValue(blockId, out var node))
                {
                    CacheMisses++;
                    return null;
                }
                else
                {
                    CacheHits++;
                }

                _rwLock.EnterWriteLock();
                try
                {
                    node.Priority = new BlockNodePriority
                    {
                        Frequency = node.Priority.Frequency + 1,
                        LastAccess = DateTime.UtcNow,
                    };
                    _minHeap.Enqueue(node, node.Priority);
                    // With 10 cached blocks, the 21st queue entry triggers a rebuild.
                    if (_minHeap.Count > 2 * _cache.Count)
                    {
                        RebuildHeap();
                    }
                    return node.Block;
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }
            }
            finally
            {
                _rwLock.ExitUpgradeableReadLock();
            }
        }

        public void AddBlock(string blockId, Block block)
        {
            _rwLock.EnterWriteLock();
            try
            {
                if ((ulong)block.Data.Length > _maxSizeBytes)
                {
                    throw new Exception("Block size is larger than the total cache size.");
                }

                // Removing the old node first subtracts its size and makes its queue entries
                // stale; the replacement starts again at frequency 1.
                if (_cache.Remove(blockId, out var existing))
                {
                    _currentSizeInBytes -= (ulong)existing.Block.Data.Length;
                }

                // With a 100-byte cap, 90 bytes in use and a 30-byte block, blocks are evicted
                // until at most 70 bytes remain.
                while (_currentSizeInBytes + (ulong)block.Data.Length > _maxSizeBytes)
                {
                    RemoveLFUBlock();
                }

                var newNode = new BlockNode
                {
                    BlockId = blockId,
                    Block = block,
                    Priority = new BlockNodePriority
                    {
                        Frequency = 1,
                        LastAccess = DateTime.UtcNow,
                    }
                };

                // An existing id was removed above, so the new node replaces it and is counted once
                // in the size.
                _cache.TryAdd(blockId, newNode);
                _minHeap.Enqueue(newNode, newNode.Priority);
                _currentSizeInBytes += (ulong)block.Data.Length;
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }

        private void RemoveLFUBlock()
        {
            if (_minHeap.Count == 0) return;

            // Queued entries that are no longer the current node or priority for their id are
            // skipped.
            while (_minHeap.TryDequeue(out var nodeToRemove, out var priority))
            {
                // An entry is live only if its priority is the node's current object and the
                // dictionary still maps the id to that same node.
                if (!ReferenceEquals(priority, nodeToRemove.Priority) ||
                    !_cache.TryGetValue(nodeToRemove.BlockId, out var current) ||
                    !ReferenceEquals(current, nodeToRemove))
                {
                    continue;
                }

                _cache.Remove(nodeToRemove.BlockId, out _);
                _currentSizeInBytes -= (ulong)nodeToRemove.Block.Data.Length;
                return;
            }
        }

        /// <summary>
        /// Queues one entry per cached node with its current priority, dropping every stale entry.
        /// </summary>
        private void RebuildHeap()
        {
            var heap = new PriorityQueue<BlockNode, BlockNodePriority>(new BlockNodePriorityComparer());
            foreach (var cached in _cache.Values)
            {
                heap.Enqueue(cached, cached.Priority);
            }
            _minHeap = heap;
        }
    }
}

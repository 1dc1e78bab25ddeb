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

    public class BlockNodePriority
    {
        public ulong Frequency { get; set; }

        public DateTime LastAccess { get; set; }
    }

    /// <summary>
    /// Lower frequency sorts first; on a tie the more recent access sorts first, so among equally
    /// used blocks the newest is evicted first.
    /// </summary>
    public class BlockNodePriorityComparer : IComparer<BlockNodePriority>
    {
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
        /// Priorities are captured at enqueue time; later hit counts in GetBlock change the shared
        /// object but the heap is not re-sorted, so eviction order can lag behind real use.
        /// </summary>
        private PriorityQueue<BlockNode, BlockNodePriority> _minHeap =
            new(new BlockNodePriorityComparer());

        public LFUCache(ulong maxSizeInMiB)
        {
            // Example: 64 MiB gives 64 * 1024 * 1024 = 67,108,864 bytes.
            _maxSizeBytes = maxSizeInMiB * 1024 * 1024;
            _cache = new Dictionary<string, BlockNode>();
            _currentSizeInBytes = 0;
        }

        public Block GetBlock(string blockId)
        {
            // Upgradeable read lets only one caller in at a time, so the hit and miss counters are
            // updated without a race.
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

                // Upgrades for the priority update; a miss returns before this and never takes the
                // write lock.
                _rwLock.EnterWriteLock();
                try
                {
                    node.Priority.Frequency++;
                    node.Priority.LastAccess = DateTime.UtcNow;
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
                // Without this check a block bigger than the whole cache would empty it and still
                // not fit.
                if ((ulong)block.Data.Length > _maxSizeBytes)
                {
                    throw new Exception("Block size is larger than the total cache size.");
                }

                // Evicts until the new block fits; if the heap empties first, RemoveLFUBlock
                // returns and the loop repeats.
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

                // An existing id keeps its old node, yet the new node is still queued and counted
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

            // The node is removed by id, so a duplicate queued node can remove the entry that
            // replaced it.
            var nodeToRemove = _minHeap.Dequeue();
            _cache.Remove(nodeToRemove.BlockId, out _);
            _currentSizeInBytes -= (ulong)nodeToRemove.Block.Data.Length;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using VirtFsService.Common.BundleSupport;
using VirtFsService.Common.BundleSupport.BundleStructs;

namespace ZenroRio.DiskShadow;

/// <summary>
/// Only used for FA1 shadow where there is a block dictionary at the end of the file.
/// </summary>
public class BlockDictionary
{
    /// <summary>
    /// Maps a block index to its header as read from the FA1 dictionary.
    /// </summary>
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private IDiskShadow _diskShadow;

    private readonly ConcurrentDictionary<long, BlockHeader> _blockDictionary = new();
    public long BlockSize { get; set; } = 0;

    public int NumBlocks => _blockDictionary.Count;
    public long? TotalCompressedSize => _blockDictionary.Values?.Sum(b => b.DataSize);
    public long? TotalUncompressedSize => _blockDictionary.Values?.Sum(b => b.UncompressedDataSize);

    /// <summary>
    /// Inserts a new header or replaces an existing one. The check-then-act pair is not atomic, so
    /// concurrent writers to the same key can lose an update.
    /// </summary>
    public void Add(long key, BlockHeader data)
    {
        if (_blockDictionary.ContainsKey(key))
        {
            _blockDictionary.TryUpdate(key, data, _blockDictionary[key]);
        }
        else
        {
            _blockDictionary.TryAdd(key, data);
        }
    }

    public BlockHeader Get(long key)
    {
        _blockDictionary.TryGetValue(key, out var data);
        return data;
    }

    public void Remove(long key)
    {
        _blockDictionary.TryRemove(key, out _);
    }

    public void Clear()
    {
        _blockDictionary.Clear();
    }

    public bool ContainsKey(long key)
    {
        return _blockDictionary.ContainsKey(key);
    }

    public int Count()
    {
        return _blockDictionary.Count;
    }

    public List<BlockHeader> GetBlockHeaders()
    {
        return _blockDictionary.Values.ToList();
    }

    /// <summary>
    /// Used to read the block dictionary from a shadow at a given path.
    /// </summary>
    /// <param name="inputShadow">FA1 shadow.</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    public BlockDictionary(IDiskShadow inputShadow)
    {
        if (inputShadow is null)
        {
            throw new ArgumentNullException(nameof(inputShadow));
        }

        if (!inputShadow.FaOneMode)
        {
            throw new ArgumentException("Block dictionary can only be created for FA1 mode shadows.");
        }

        _diskShadow = inputShadow;

        Logger.Debug("Reading block dictionary for " + inputShadow.RemotePath + ".");

        //We're just going to read the last 10 KB of the shadow to get the footer which contains the offset of the block dictionary.

        var readLen = 10240;
        // Assumes RemoteSize is at least 10240; a smaller file gives a negative offset.
        var fileOffset = inputShadow.RemoteSize - readLen;

        var footerResults = inputShadow.Read(fileOffset, readLen);
        var footerBytes = footerResults.Data;

        // Fails on an empty read, or on a read error that also hit end of file.
        if (footerBytes.Length == 0 || (footerResults.ReadError && footerResults.Eof))
        {
            throw new InvalidOperationException($"Error reading the footer from the shadow at path: {_diskShadow.RemotePath}. Read {footerBytes.Length} bytes.");
        }

        // A read error that still returns a buffer of only zeros means the bytes were unavailable
        // rather than actually read.
        if (footerResults.ReadError && IsAllZeros(footerBytes))
        {
            //Seems the OS doesn't have this in the cache.
            throw new InvalidOperationException("Error reading the footer from the shadow at path: " + _diskShadow.RemotePath + ". Offline and not in cache.");
        }

        Logger.Debug($"Read {footerBytes.Length} bytes from the end of the shadow.");

        var bundleInfo = BundleReader.GetBundleInfo(footerBytes);
        //Now read the block dictionary.
        var dictionaryOffset = bundleInfo.Footer.DictionaryOffset;
        // The dictionary runs from its offset to the end of the file, so it also includes the
        // footer. The cast to int limits the length to int.MaxValue.
        var dictionaryLen = inputShadow.RemoteSize - bundleInfo.Footer.DictionaryOffset;

        var dictionaryResults = inputShadow.Read(dictionaryOffset, (int) dictionaryLen);
        var dictionaryBytes = dictionaryResults.Data;

        if (dictionaryBytes.Length == 0 || (dictionaryResults.ReadError && dictionaryResults.Eof))
        {
            throw new InvalidOperationException("Error reading the block dictionary from the shadow at path: " + _diskShadow.RemotePath + ".");
        }

        if (dictionaryResults.ReadError && IsAllZeros(dictionaryBytes))
        {
            //Seems the OS doesn't have this in the cache.
            throw new InvalidOperationException("Error reading the block dictionary from the shadow at path: " + _diskShadow.RemotePath + ". Offline and not in cache.");
        }

        var blockHeaders = BundleReader.ReadDictionary(dictionaryBytes);

        // The list position becomes the key, so the keys are 0 to Count - 1.
        for (var i = 0; i < blockHeaders.Count; i++)
        {
            Add(i, blockHeaders[i]);
        }

        if (blockHeaders.Count > 0)
        {
            //Set block size to the uncompressed size of the first block. It is presumed that all blocks are the same size.
            BlockSize = blockHeaders[0].UncompressedDataSize;
        }
    }

    //I'm fairly confident that, since the block headers list should just be read in order from 0
    //to NumBlocks - 1, blockIndex should equal the collection index.
    public BlockHeader GetHeader(int blockIndex)
    {
        // Only the upper bound is checked. A negative index passes and returns null from Get.
        if (blockIndex >= NumBlocks)
        {
            throw new ArgumentException($"Block index {blockIndex} is out of range for block dictionary with {NumBlocks} blocks.");
        }

        return Get(blockIndex);
    }

    private bool IsAllZeros(byte[] data)
    {
        for (var x = 0; x < data.Length; x++)
        {
            if (data[x] != 0)
            {
                return false;
            }
        }

        return true;
    }
}

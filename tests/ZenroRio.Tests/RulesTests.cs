using System.Runtime.Caching;
using VirtFsService.Common.Caching;
using VirtFsService.Common.Model;
using ZenroRio.DiskShadow;
using Xunit;

namespace ZenroRio.Tests;

public class RulesTests
{
    private const int Block = 2097152;

    private static FileCacheManager NewCacheManager() => new()
    {
        Cache = new FileCache(Path.Combine(Path.GetTempPath(), "zenrorio-cache-" + Guid.NewGuid().ToString("N")), false, TimeSpan.FromMinutes(30))
    };

    [Fact]
    public void Block_fetcher_asks_for_whole_blocks_serves_repeats_from_the_cache_and_stops_at_the_end()
    {
        var cacheManager = NewCacheManager();
        var remote = new byte[5_000_000];
        new Random(1).NextBytes(remote);
        var ranges = new List<(long, long)>();
        byte[] Fetch(long start, long end)
        {
            ranges.Add((start, end));
            var block = new byte[Block];
            Array.Copy(remote, start, block, 0, Math.Min(Block, remote.Length - start));
            return block;
        }

        var first = ShadowBlockFetcher.ReadRemoteBlock(cacheManager, Fetch, "HASH", remote.Length, Block - 100, 300);
        Assert.Equal(new[] { (0L, Block - 1L), ((long)Block, 2L * Block - 1) }, ranges);
        Assert.Equal(remote.AsSpan(Block - 100, 300).ToArray(), first.Data);
        Assert.Contains($"HASH-{"1".PadLeft(20, '0')}-{Block.ToString().PadLeft(10, '0')}", cacheManager.Cache.GetKeys());

        var again = ShadowBlockFetcher.ReadRemoteBlock(cacheManager, Fetch, "HASH", remote.Length, Block - 100, 300);
        Assert.Equal(2, ranges.Count);
        Assert.Equal(first.Data, again.Data);

        var tail = ShadowBlockFetcher.ReadRemoteBlock(cacheManager, Fetch, "HASH", remote.Length, remote.Length - 10, 100);
        Assert.Equal(10, tail.ReadCount);
        Assert.Equal(remote.AsSpan(remote.Length - 10).ToArray(), tail.Data);
        Assert.True(ShadowBlockFetcher.ReadRemoteBlock(cacheManager, Fetch, "HASH", remote.Length, remote.Length, 100).Eof);

        var small = ShadowBlockFetcher.ReadRemoteBlock(cacheManager, (s, e) => Fetch(s, e), "SMALL", 1000, 0, 100);
        Assert.Equal(100, small.ReadCount);
        Assert.Equal(remote.AsSpan(0, 100).ToArray(), small.Data);
    }

    [Fact]
    public void Cifs_shadow_reads_at_the_same_time_get_their_own_blocks()
    {
        var remote = Sentinel.TempFile(16 * Block);
        var data = File.ReadAllBytes(remote);
        var cacheManager = NewCacheManager();
        var shadow = new CifsDiskShadow(cacheManager, remote, "x");
        for (var round = 0; round < 60; round++)
        {
            Parallel.For(0, 16, new ParallelOptions { MaxDegreeOfParallelism = 16 }, i =>
                Assert.Equal(data.AsSpan(i * Block, 4096).ToArray(), shadow.Read((long)i * Block, 4096).Data));
            // Emptied, so every read of the next round goes to the file.
            cacheManager.Cache.Clear();
        }

        File.Delete(remote);
    }

    [Fact]
    public void Shadow_cache_is_kept_while_the_last_modified_ticks_match_and_cleared_when_they_change()
    {
        var cacheManager = NewCacheManager();
        cacheManager.Cache["AB-block"] = new byte[] { 1 };
        cacheManager.Cache["CD-block"] = new byte[] { 2 };

        Assert.False(cacheManager.CheckShadowCache(new Shadow("AB", 5)));
        Assert.Null(cacheManager.Cache["AB-block"]);
        cacheManager.Cache["AB-block"] = new byte[] { 1 };
        Assert.True(cacheManager.CheckShadowCache(new Shadow("AB", 5)));
        Assert.NotNull(cacheManager.Cache["AB-block"]);

        // A composite key reuses the stored ticks of a part that has them.
        Assert.True(cacheManager.CheckShadowCache(new Shadow("XY,AB", 5)));
        Assert.False(cacheManager.CheckShadowCache(new Shadow("AB", 6)));
        Assert.Null(cacheManager.Cache["AB-block"]);
        Assert.NotNull(cacheManager.Cache["CD-block"]);
        Assert.True(cacheManager.CheckShadowCache(new Shadow("CD", 0)));
    }

    [Fact]
    public void Rate_limit_delays_a_job_to_its_kilobits_per_second()
    {
        var cacheManager = NewCacheManager();
        Assert.Equal(TimeSpan.Zero, cacheManager.RateLimitDelay(1_000_000, TimeSpan.Zero));

        cacheManager.RateLimitKbps = 8; // 1000 bytes a second
        Assert.Equal(TimeSpan.FromSeconds(1), cacheManager.RateLimitDelay(2000, TimeSpan.FromSeconds(1)));
        Assert.Equal(TimeSpan.Zero, cacheManager.RateLimitDelay(2000, TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public void Composite_drops_copies_that_fail_the_speed_test_and_fails_over_on_read_errors()
    {
        var cacheManager = NewCacheManager();
        var dead = new Shadow("A", 1) { Fails = true };
        var flaky = new Shadow("B", 1);
        var good = new Shadow("C", 1);
        // The speed test reads block 0 from each copy, not from the cache.
        var cachedBlock = $"B-{"0".PadLeft(20, '0')}-{Block.ToString().PadLeft(10, '0')}";
        cacheManager.Cache[cachedBlock] = new byte[] { 1 };
        var composite = new CompositeDiskShadow(cacheManager, "/shadows/c.vhd", [dead, flaky, good]);

        Assert.Equal("A,B,C", composite.HashKey);
        Assert.DoesNotContain(dead, composite.Backings);
        Assert.Null(cacheManager.Cache[cachedBlock]);
        flaky.Fails = true;
        Assert.Equal((byte)'C', composite.Read(0, 10).Data[0]);
        good.Fails = true;
        Assert.Throws<ZenroRio.Exceptions.ZenroRioException>(() => composite.Read(0, 10));
        Assert.Throws<ZenroRio.Exceptions.ZenroRioException>(() => new CompositeDiskShadow(cacheManager, "x", [new Shadow("D", 1), new Shadow("E", 2)]));
    }

    private sealed class Shadow(string hashKey, long ticks) : IDiskShadow
    {
        public bool Fails { get; set; }
        public string LocalPath => "x";
        public string RemotePath => "x";
        public string BucketName => "x";
        public string HashKey => hashKey;
        public long RemoteSize => 0;
        public long LastModifiedTicks => ticks;
        public DiskShadowKinds Kind => DiskShadowKinds.Cifs;
        public LFUCache MemCache { get; } = new(0);
        public ShadowIoResults Read(long position, int bytesToRead) =>
            Fails ? throw new IOException(hashKey) : new ShadowIoResults { Data = new byte[] { (byte)hashKey[0] }, ReadCount = 1 };
        public Task<ShadowIoResults> ReadAsync(long position, int bytesToRead) => Task.Run(() => Read(position, bytesToRead));
        public void ClearCache() { }
    }
}

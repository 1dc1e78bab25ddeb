using Sentinel.Proto;
using VirtFsService.Common.BundleSupport;
using VirtFsService.Common.Caching;
using Xunit;

namespace VirtFsService.Common.Tests;

public class CommonTests
{
    [Fact]
    public void Lfu_cache_evicts_the_least_used_block_and_counts_hits_and_misses()
    {
        var cache = new LFUCache(1);
        cache.AddBlock("a", new Block { Data = new byte[512 * 1024] });
        cache.AddBlock("b", new Block { Data = new byte[512 * 1024] });
        Assert.NotNull(cache.GetBlock("a"));

        cache.AddBlock("c", new Block { Data = new byte[512 * 1024] });

        Assert.Null(cache.GetBlock("b"));
        Assert.NotNull(cache.GetBlock("a"));
        Assert.NotNull(cache.GetBlock("c"));
        Assert.Equal(3UL, cache.CacheHits);
        Assert.Equal(1UL, cache.CacheMisses);
        Assert.Throws<Exception>(() => cache.AddBlock("big", new Block { Data = new byte[1024 * 1024 + 1] }));
    }

    // payload, XML blob (length, type, text), block dictionary, footer (16 longs; no icon, so its
    // third long ends the dictionary).
    private static byte[] Bundle(byte[] trailer)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(new byte[20000]);
        var xmlOffset = ms.Position;
        var xml = "<bundle/>"u8.ToArray();
        w.Write((long)xml.Length);
        w.Write(1L);
        w.Write(xml);
        var dictionaryOffset = ms.Position;
        foreach (var i in new long[] { 0, 1 })
        {
            w.Write(i * 4096); w.Write(100 + i * 50); w.Write(50L); w.Write(50L); w.Write(4096L);
        }
        foreach (var value in new[] { BundleReader.BundleMagic, 0, 0, xmlOffset, 0, 0, dictionaryOffset })
        {
            w.Write(value);
        }
        w.Write(new byte[9 * 8]);
        w.Write(trailer);
        return ms.ToArray();
    }

    [Fact]
    public void Bundle_reader_finds_the_footer_xml_and_dictionary_also_with_trailing_data()
    {
        foreach (var bundle in new[] { Bundle([]), Bundle(new byte[300]) })
        {
            var info = BundleReader.GetBundleInfo(bundle);
            Assert.Equal("<bundle/>", System.Text.Encoding.UTF8.GetString(info.BundleXml));

            var headers = BundleReader.ReadDictionary(bundle);
            Assert.Equal(new long[] { 0, 4096 }, headers.Select(h => h.SourceOffset));
            Assert.Equal(150, headers[1].DataOffset);

        }

        // The tail from the dictionary on, as a shadow reads it, holds the same headers.
        var plain = Bundle([]);
        Assert.Equal(2, BundleReader.ReadDictionary(plain[(int)BundleReader.GetBundleInfo(plain).Footer.DictionaryOffset..]).Count);

        Assert.Throws<ArgumentException>(() => BundleReader.GetBundleInfo(new byte[20000]));
    }

    [Fact]
    public void Sentinel_contract_keeps_the_field_numbers_of_the_hand_kept_messages()
    {
        var info = new ActiveCapInfo { CapFilePath = "x", IsFaone = true };
        info.AllowedSessions.Add(3);
        var bytes = Google.Protobuf.MessageExtensions.ToByteArray(info);
        Assert.Equal(new byte[] { 10, 1, 3, 34, 1, (byte)'x', 56, 1 }, bytes);
        Assert.Equal(40, Google.Protobuf.MessageExtensions.ToByteArray(new ProcessDto { Successes = 1 })[0]);
    }
}

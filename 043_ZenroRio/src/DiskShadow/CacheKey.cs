/*
 * Joins the hash, the buffer pointer padded to 20 digits and the block size padded to 10, with
 * dashes: "abc", 4096, 65536 gives abc-00000000000000004096-0000065536.
 */
using System.Text;

namespace ZenroRio.DiskShadow;

internal static class CacheKey
{
    public static string GetKey(string keyHash, long bufferPointer, long blockSize)
    {
        StringBuilder cacheKey = new(keyHash, keyHash.Length + 75);

        cacheKey.Append('-');
        cacheKey.Append(bufferPointer.ToString().PadLeft(20, '0'));
        cacheKey.Append('-');
        cacheKey.Append(blockSize.ToString().PadLeft(10, '0'));

        return cacheKey.ToString();
    }
}

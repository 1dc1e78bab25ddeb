// Stand-in for LZ4Sharp (no registry serves it): LZ4.Decompress, the only member its callers use,
// decodes one raw LZ4 block through K4os.Compression.LZ4. The block carries no output size, so the
// output buffer grows until the whole block fits.
using K4os.Compression.LZ4;

namespace LZ4Sharp;

public static class LZ4
{
    public static byte[] Decompress(byte[] compressed)
    {
        for (var length = Math.Max(compressed.Length * 4, 64); ; length *= 2)
        {
            var output = new byte[length];
            var written = LZ4Codec.Decode(compressed, 0, compressed.Length, output, 0, output.Length);
            if (written >= 0 && written < length)
            {
                return output[..written];
            }
            if (length > Array.MaxLength / 2)
            {
                throw new InvalidDataException("LZ4 block could not be decoded");
            }
        }
    }
}

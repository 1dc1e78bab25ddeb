/*
 * Searches the last 10,040 bytes of a stream for the footer magic and reports how far from the end
 * the first match starts, or 0 when there is none.
 */
using System;
using System.IO;

namespace VirtFsService.Common.BundleSupport
{
    public class FooterFinder
    {
        private const int BufferSize = 10040;
        private const int MagicNumber = 1279544898;

        public int FindOffset(System.IO.Stream inputStream)
        {
            // Search the last window of the stream for the footer magic.
            inputStream.Seek(-BufferSize, SeekOrigin.End);

            byte[] buffer = new byte[BufferSize];
            inputStream.Read(buffer, 0, buffer.Length);
            // BitConverter gives the magic's four bytes in machine byte order, which on
            // little-endian systems are the low bytes of the footer's long Magic field.
            byte[] pattern = BitConverter.GetBytes(MagicNumber);
            var offset = searchFor(buffer, pattern);

            if (offset == -1)
            {
                return 0;
            }

            // A match at buffer index 9,000 gives 10,040 - 9,000 = 1,040.
            return BufferSize - offset;
        }

        private int searchFor(byte[] src, byte[] pattern)
        {
            int maxFirstCharSlot = src.Length - pattern.Length + 1;

            for (int i = 0; i < maxFirstCharSlot; i++)
            {
                if (src[i] != pattern[0]) continue;

                for (int j = pattern.Length - 1; j >= 1; j--)
                {
                    if (src[i + j] != pattern[j]) break;
                    if (j == 1) return i;
                }
            }

            return -1;
        }
    }
}

namespace VirtFsService.Extensions
{
    using System;
    using System.Linq;
    using System.Text;

    public static class StringExtensions
    {
        /// <summary>
        ///     Gets number of bytes in this string.
        ///     Uses Unicode so 2 bytes for 1 letter
        /// </summary>
        /// <param name="strInput">String</param>
        /// <returns>Number of bytes string will take on disk</returns>
        public static UInt32 GetByteCount(this string strInput)
        {
            // Null and empty both count as zero bytes.
            if (string.IsNullOrEmpty(strInput))
            {
                return 0;
            }

            return (UInt32)Encoding.Unicode.GetByteCount(strInput);
        }

        public static byte[] GetBytes(this string strInput)
        {
            return !string.IsNullOrEmpty(strInput) ? Encoding.Unicode.GetBytes(strInput) : new byte[0];
        }


        /// <summary>
        /// The result is always bufferSize bytes, zero-padded; a string longer than bufferSize / 2
        /// characters makes Array.Copy throw.
        /// </summary>
        public static byte[] GetBytesFixed(this string strInput, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize];
            var originalBytes = GetBytes(strInput);
            Array.Copy(originalBytes, buffer, originalBytes.Length);
            return buffer;
        }

        /// <summary>
        ///     Convert Byte Array to Hex String
        /// </summary>
        /// <param name="bytes">Byte Array</param>
        /// <param name="upperCase">Whether you need Upper case</param>
        /// <returns>Hex String</returns>
        public static string ToHex(this byte[] bytes, bool upperCase)
        {
            // Two hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff" or "0AFF"; null bytes throw.
            var result = new StringBuilder(bytes.Length * 2);
            for (var i = 0; i < bytes.Length; i++)
            {
                result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));
            }

            return result.ToString();
        }

        public static ulong ToUInt64(this string strInput)
        {
            var segments = strInput.Split('.');
            // Any other part count yields 0 instead of throwing.
            if (segments.Length != 4)
            {
                return 0;
            }

            var offset64part1 = Int32.Parse(segments[0]);
            var offset64part2 = Int32.Parse(segments[1]);
            var offset64part3 = Int32.Parse(segments[2]);
            var offset64part4 = Int32.Parse(segments[3]);

            // Each part is assumed to fit in 16 bits; a larger or negative part overlaps or
            // sign-extends into the higher fields.
            var offset64 = ((UInt64)offset64part1 << 48) | ((UInt64)offset64part2 << 32) | ((UInt64)offset64part3 << 16) | (UInt64)offset64part4;
            return offset64;
        }
    }
}

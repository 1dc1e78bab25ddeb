using System;
using System.Text;

namespace VirtFsService.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// As the string is accessed, this method returns the size required for its Unicode representation.
        /// This is invaluable when passing the string class in structures, etc.
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns>Byte size required for the string's unicode representation.</returns>
        public static UInt32 GetByteCount(this string strInput)
        {
            // Null and empty both count as 0 bytes. For example, "abc" is 6 bytes in UTF-16.
            if (string.IsNullOrEmpty(strInput))
                return 0;
            return (UInt32)System.Text.Encoding.Unicode.GetByteCount(strInput);
        }

        /// <summary>
        /// As the string is accessed, this method translates to a byte array of variable length.
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        public static byte[] GetBytes(this string strInput)
        {
            // Null yields an empty array rather than throwing, so GetBytesFixed also accepts null.
            if (string.IsNullOrEmpty(strInput))
                return new byte[0];
            return System.Text.Encoding.Unicode.GetBytes(strInput);
        }

        /// <summary>
        /// As the string is accessed, this method translates to a byte array of fixed size.
        /// </summary>
        /// <param name="strInput"></param>
        /// <param name="bufferSize"></param>
        /// <returns></returns>
        public static byte[] GetBytesFixed(this string strInput, int bufferSize)
        {
            // The rest of the array stays zero-filled, which supplies the null terminator when the
            // string is shorter. If the string's bytes exceed bufferSize, Array.Copy throws
            // ArgumentException.
            byte[] array = new byte[bufferSize];
            byte[] strBuffer = GetBytes(strInput);
            Array.Copy(strBuffer, array, strBuffer.Length);
            return array;
        }

        /// <summary>
        /// Converts a byte array to a string of Hex values.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="upperCase"></param>
        /// <returns></returns>
        public static string ToHex(this byte[] bytes, bool upperCase)
        {
            // Each byte becomes two hex digits, for example 0x0A gives "0a" or "0A". An empty
            // array gives an empty string.
            StringBuilder result = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
                result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));

            return result.ToString();
        }

        /// <summary>
        /// Whether the text holds the value, ignoring case.
        /// </summary>
        public static bool ContainsNoCase(this string text, string value)
        {
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>"a.b.c.d" as one number, 16 bits a part; any other part count gives 0.</summary>
        public static ulong ToUInt64(this string strInput)
        {
            var segments = strInput.Split('.');
            if (segments.Length != 4)
            {
                return 0;
            }
            return ((UInt64)Int32.Parse(segments[0]) << 48) | ((UInt64)Int32.Parse(segments[1]) << 32) |
                   ((UInt64)Int32.Parse(segments[2]) << 16) | (UInt64)Int32.Parse(segments[3]);
        }
    }
}

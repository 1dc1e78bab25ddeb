namespace ZenroRio.Extensions {
    using System;
    using System.Text;

    public static class StringExtensions {
        /// <summary>
        ///     Get byte count
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        public static uint GetByteCount(this string strInput) {
            // Null or empty gives 0; otherwise two bytes per UTF-16 code unit, e.g. "abc" gives 6.
            if (string.IsNullOrEmpty(strInput))
                return 0;

            return (uint)Encoding.Unicode.GetByteCount(strInput);
        }

        /// <summary>
        ///     Convert a string to byte array
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        public static byte[] GetBytes(this string strInput) {
            if (!string.IsNullOrEmpty(strInput))
                return Encoding.Unicode.GetBytes(strInput);

            return new byte[0];
        }

        /// <summary>
        ///     Fixed the byte array to buffer size.
        /// </summary>
        /// <param name="strInput"></param>
        /// <param name="bufferSize"></param>
        /// <returns></returns>
        public static byte[] GetBytesFixed(this string strInput, int bufferSize) {
            // The result is zero-padded to bufferSize; Array.Copy throws if the encoded string is
            // longer, e.g. 3 chars need 6 bytes.
            var buffer = new byte[bufferSize];
            var strUnicode = strInput.GetBytes();

            Array.Copy(strUnicode, buffer, strUnicode.Length);
            return buffer;
        }

        /// <summary>
        /// Two hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff" or "0AFF".
        /// </summary>
        public static string ToHex(this byte[] bytes, bool upperCase) {
            var result = new StringBuilder(bytes.Length * 2);

            foreach (var t in bytes)
                result.Append(t.ToString(upperCase ? "X2" : "x2"));

            return result.ToString();
        }
    }
}

namespace PelteTia.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Type Extensions for Byte Array like converting bytes in different formats etc
    /// </summary>
    public static class ByteArrayExtensions
    {
        /// <summary>
        ///     Convert ByteArray to String
        /// </summary>
        /// <param name="inputBytes">Byte Array</param>
        /// <returns>String</returns>
        public static string ToDoubleNull(this byte[] inputBytes)
        {
            // Despite the name, this decodes the whole UTF-16LE buffer, so embedded and trailing
            // null characters stay in the string.
            if (inputBytes == null || inputBytes.Length == 0)
            {
                return String.Empty;
            }

            return Encoding.Unicode.GetString(inputBytes);
        }

        /// <summary>
        /// Splits a UTF-16LE multi-string on null characters; "a\0b\0\0" gives "a", "b" and an
        /// empty entry for the final terminator.
        /// </summary>
        public static string[] MultiStringToStringArray(this byte[] inputBytes)
        {
            if (inputBytes == null || inputBytes.Length == 0)
            {
                return new string[0];
            }

            var results = new List<string>();
            var tmp = new StringBuilder();


            // An odd byte count makes ToChar at the last byte throw ArgumentException.
            for (int ptr = 0; ptr < inputBytes.Length; ptr += 2)
            {
                Char b = BitConverter.ToChar(inputBytes, ptr);
                if (b == '\0')
                {
                    results.Add(tmp.ToString());
                    tmp.Clear();
                }
                else
                {
                    tmp.Append(b);
                }
            }

            // An unterminated tail is dropped if an identical string was already collected.
            if (!string.IsNullOrEmpty(tmp.ToString()) && !results.Contains(tmp.ToString()))
            {
                /* the last line may lack a null terminator. */
                results.Add(tmp.ToString());
            }

            return results.ToArray();
        }

    }
}

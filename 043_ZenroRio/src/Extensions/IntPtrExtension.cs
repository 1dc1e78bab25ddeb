/*
 * Reads a native list of null-terminated strings that ends with an empty string, and returns it as
 * one managed string.
 */
namespace ZenroRio.Extensions {
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class IntPtrExtension {
        /// <summary>
        ///     Converts a double Null pointer to string.
        /// </summary>
        /// <param name="inputPtr"></param>
        /// <returns></returns>
        public static string ToDoubleNull(this IntPtr inputPtr) {
            if (inputPtr == IntPtr.Zero)
                return string.Empty;

            var sb = new StringBuilder();
            string str;
            var offset = inputPtr.ToInt64();

            do {
                // Each pass reads one string and steps past its UTF-16 bytes plus 2 for its
                // terminator. For example, "ab\0cd\0\0" advances 6 bytes, then 6 more, then stops
                // at the empty string.
                str = Marshal.PtrToStringAuto(new IntPtr(offset));
                if (string.IsNullOrEmpty(str))
                    break;

                sb.Append(str + '\0');
                offset = offset + Encoding.Unicode.GetByteCount(str) + 2;
            }
            while (!string.IsNullOrEmpty(str));

            // Adds back the final terminator, so the result keeps the double-null layout.
            sb.Append('\0');
            return sb.ToString();
        }
    }
}

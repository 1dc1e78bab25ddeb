/*
 * UTF-16 encoding helpers that count null and empty strings as zero bytes.
 */
using System.Text;

namespace cs_cap.Extensions;

public static class StringExtensions
{
    public static uint GetByteCount(this string strInput)
    {
        if (string.IsNullOrEmpty(strInput))
            return 0;
        return (uint)Encoding.Unicode.GetByteCount(strInput);
    }

    public static byte[] GetBytes(this string strInput)
    {
        return !String.IsNullOrEmpty(strInput) ? Encoding.Unicode.GetBytes(strInput) : new byte[] { };
    }
    /// <summary>
    /// Zero-pads to bufferSize: "abc" with 8 gives 6 text bytes and 2 zeros. A longer string makes
    /// Array.Copy throw.
    /// </summary>
    public static byte[] GetBytesFixed(this string strInput, int bufferSize)
    {
        var buffer = new byte[bufferSize];
        var strBytes = strInput.GetBytes();
        Array.Copy(strBytes, buffer, strBytes.Length);
        return buffer;
    }
}

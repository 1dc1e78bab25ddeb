/*
 * Holds one virtual registry value and converts between raw registry bytes and .NET objects.
 * GetValueFromByteArray maps a registry data type to a string, a string array, an integer or the
 * raw bytes, and GetValueDataSize reports the byte size of whatever Data holds.
 */
using System.Text;
using System.Text.Json.Serialization;
using VirtFsService.Common.Util;

namespace VirtFsService.Common.VirtualReg;

public class VirtualRegValue
{
    public const int REG_SZ = DataTypes.REG_SZ;
    public const int REG_EXPAND_SZ = DataTypes.REG_EXPAND_SZ;
    public const int REG_MULTI_SZ = DataTypes.REG_MULTI_SZ;

    /// <summary>
    /// DataGotten starts true, so VirtualRegKey.GetValueData returns Data directly until the flag
    /// is cleared.
    /// </summary>
    public VirtualRegValue()
    {
        DataGotten = true;
        Data = null;
    }

    public string Name { get; set; }
    public int Kind { get; set; }
    public object Data { get; set; }
    public bool Updated { get; set; }
    [JsonIgnore]
    public bool Deleted { get; set; }
    [JsonIgnore]
    public bool DataGotten { get; set; }
    [JsonIgnore]
    public bool VirtualValue { get; set; }

    public static uint GetValueDataSize(VirtualRegValue value)
    {
        // must account for null termination bytes
        if (value.Data == null)
        {
            return 0;
        }
        uint totalBytes = 0;
        if (value.Data is string)
        {
            totalBytes = (uint)Encoding.Unicode.GetByteCount(value.Data.ToString());
        }
        else if (value.Data is byte[])
        {
            totalBytes = (uint)((byte[])value.Data).Length;
        }
        else if (value.Data is string[])
        {
            // Each string counts its UTF-16 bytes plus a 2-byte terminator: ["ab","c"] gives 6 + 4
            // = 10.
            foreach (var str in (string[])value.Data)
            {
                totalBytes += (uint)(Encoding.Unicode.GetByteCount(str) + 2);
            }
        }
        else
        {
            // Other types use their marshaled size, for example 4 for an int and 8 for a long.
            return (uint)System.Runtime.InteropServices.Marshal.SizeOf(value.Data.GetType());
        }
        return totalBytes;
    }
    /// <summary>
    /// String types drop one trailing NUL and give an empty string for fewer than 2 bytes. DWORD
    /// and QWORD read the first 4 or 8 bytes and throw on a shorter array. Big-endian DWORD,
    /// binary, none and unknown types return the bytes unchanged.
    /// </summary>
    public static object GetValueFromByteArray(int dataType, byte[] valueBytes)
    {
        switch (dataType)
        {
            case DataTypes.REG_SZ:
                return StringUtil.StringFromBytes(valueBytes);
            case DataTypes.REG_BINARY:
                return valueBytes;
            case DataTypes.REG_DWORD:
                return BitConverter.ToInt32(valueBytes, 0);
            case DataTypes.REG_DWORD_BIG_ENDIAN:
                return valueBytes;
            case DataTypes.REG_EXPAND_SZ:
                return StringUtil.StringFromBytes(valueBytes);
            case DataTypes.REG_QWORD:
                return BitConverter.ToInt64(valueBytes, 0);
            case DataTypes.REG_MULTI_SZ:
                return ToMultiString(valueBytes);
            case DataTypes.REG_LINK:
                return StringUtil.StringFromBytes(valueBytes);
            case DataTypes.REG_NONE:
                return valueBytes;
            default:
                return valueBytes;
        }
    }

    /// <summary>
    /// Reads the bytes as 2-byte characters, and each NUL closes a string, so the terminating
    /// double NUL adds an empty last entry: "a\0\0" gives ["a", ""]. An odd byte count makes the
    /// last character read throw.
    /// </summary>
    public static string [] ToMultiString(byte [] inputBytes)
    {
        if (inputBytes == null || inputBytes.Length == 0)
        {
            return new string[]{};
        }
        var returnStrings = new List<string>();
        var currentString = new StringBuilder();
        for (var byteOffset = 0; byteOffset < inputBytes.Length; byteOffset++, byteOffset++)
        {
            var inputChar = BitConverter.ToChar(inputBytes, byteOffset);
            if (inputChar != '\0')
            {
                currentString.Append(inputChar);
            }
            else
            {
                returnStrings.Add(currentString.ToString());
                currentString.Clear();
            }
        }
        // Text after the last NUL is kept unless it is empty or repeats an earlier string.
        if (!string.IsNullOrEmpty(currentString.ToString()) && !returnStrings.Contains(currentString.ToString()))
        {
            returnStrings.Add(currentString.ToString());
        }
        return returnStrings.ToArray();
    }
}

// Stand-in for the Registry hive parser package (not served by any registry here): keys and values
// as read from a hive.
using System.Text;
using Registry.Cells;

namespace Registry.Abstractions;

public class RegistryKey
{
    public RegistryKey(NkCellRecord nk, RegistryKey parent)
    {
        NkRecord = nk;
        Parent = parent;
    }

    public NkCellRecord NkRecord { get; }

    public RegistryKey Parent { get; set; }

    public string KeyName => NkRecord.Name;

    /// <summary>The names from the root down, joined with backslashes, root name first.</summary>
    public string KeyPath => Parent == null ? KeyName : $@"{Parent.KeyPath}\{KeyName}";

    public List<RegistryKey> SubKeys { get; } = new();

    public List<KeyValue> Values { get; } = new();

    public override string ToString() => KeyPath;
}

public class KeyValue
{
    public KeyValue(VkCellRecord vk)
    {
        VkRecord = vk;
    }

    public VkCellRecord VkRecord { get; }

    /// <summary>The unnamed (default) value reads as "(Default)".</summary>
    public string ValueName => string.IsNullOrEmpty(VkRecord.ValueName) ? "(Default)" : VkRecord.ValueName;

    public byte[] ValueDataRaw => VkRecord.ValueDataRaw;

    public string ValueType => VkRecord.DataTypeRaw switch
    {
        1 => "RegSz", 2 => "RegExpandSz", 3 => "RegBinary", 4 => "RegDword", 5 => "RegDwordBigEndian",
        7 => "RegMultiSz", 11 => "RegQword", 0 => "RegNone", _ => "RegUnknown"
    };

    /// <summary>
    /// The data as text: strings without their terminator, a multi-string's parts joined with a
    /// space, numbers in decimal, anything else as hex bytes ("01-02").
    /// </summary>
    public string ValueData
    {
        get
        {
            var raw = ValueDataRaw;
            switch (VkRecord.DataTypeRaw)
            {
                case 1:
                case 2:
                    return Encoding.Unicode.GetString(raw, 0, raw.Length & ~1).TrimEnd('\0');
                case 7:
                    return string.Join(" ", Encoding.Unicode.GetString(raw, 0, raw.Length & ~1)
                        .Split('\0', StringSplitOptions.RemoveEmptyEntries));
                case 4 when raw.Length >= 4:
                    return BitConverter.ToUInt32(raw, 0).ToString();
                case 5 when raw.Length >= 4:
                    return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(raw).ToString();
                case 11 when raw.Length >= 8:
                    return BitConverter.ToUInt64(raw, 0).ToString();
                default:
                    return BitConverter.ToString(raw);
            }
        }
    }

    public override string ToString() => $"{ValueName}={ValueData}";
}

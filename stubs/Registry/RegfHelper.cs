// Stand-in for the Registry hive parser package (not served by any registry here): turns the raw
// bytes of a key (nk) cell into its fields and back.
namespace Registry;

/// <summary>The fields of a key (nk) cell: everything before the name, the name lengths, the name.</summary>
public class KeyNode
{
    /// <summary>The cell's first 76 bytes (size, signature, flags, offsets and counts).</summary>
    public byte[] Header { get; set; }

    public ushort KeyNameLength { get; set; }

    public ushort ClassNameLength { get; set; }

    public byte[] KeyName { get; set; }
}

public static class RegfHelper
{
    private const int NameLengthOffset = 76;

    public static KeyNode FromBytes(byte[] rawBytes)
    {
        var nameLength = BitConverter.ToUInt16(rawBytes, NameLengthOffset);
        return new KeyNode
        {
            Header = rawBytes[..NameLengthOffset],
            KeyNameLength = nameLength,
            ClassNameLength = BitConverter.ToUInt16(rawBytes, NameLengthOffset + 2),
            KeyName = rawBytes.AsSpan(NameLengthOffset + 4, nameLength).ToArray()
        };
    }

    public static byte[] ToBytes(KeyNode node)
    {
        var bytes = new byte[NameLengthOffset + 4 + node.KeyName.Length];
        node.Header.CopyTo(bytes, 0);
        BitConverter.GetBytes(node.KeyNameLength).CopyTo(bytes, NameLengthOffset);
        BitConverter.GetBytes(node.ClassNameLength).CopyTo(bytes, NameLengthOffset + 2);
        node.KeyName.CopyTo(bytes, NameLengthOffset + 4);
        return bytes;
    }
}

// Stand-in for the Registry hive parser package (not served by any registry here): the key (nk)
// and value (vk) cells of a regf hive.
using System.Text;

namespace Registry.Cells;

/// <summary>A key cell. RawBytes is the whole cell, its 4-byte size field included.</summary>
public class NkCellRecord
{
    public NkCellRecord(byte[] rawBytes, long relativeOffset, RegistryHive registry)
    {
        RawBytes = rawBytes;
        RelativeOffset = relativeOffset;
        Registry = registry;
        var nameLength = BitConverter.ToUInt16(rawBytes, 76);
        Name = (Flags & 0x20) != 0
            ? Encoding.Latin1.GetString(rawBytes, 80, nameLength)
            : Encoding.Unicode.GetString(rawBytes, 80, nameLength);
    }

    public byte[] RawBytes { get; }

    public long RelativeOffset { get; }

    public RegistryHive Registry { get; }

    public string Name { get; }

    public ushort Flags => BitConverter.ToUInt16(RawBytes, 6);

    public uint SubkeyCount => BitConverter.ToUInt32(RawBytes, 24);

    public uint SubkeyListOffset => BitConverter.ToUInt32(RawBytes, 32);

    public uint ValueCount => BitConverter.ToUInt32(RawBytes, 40);

    public uint ValueListOffset => BitConverter.ToUInt32(RawBytes, 44);
}

/// <summary>A value cell with its name, type and data (inline, in a data cell, or in db segments).</summary>
public class VkCellRecord
{
    private const int BigDataSegment = 16344;

    public VkCellRecord(byte[] rawBytes, long relativeOffset, RegistryHive registry)
    {
        RawBytes = rawBytes;
        RelativeOffset = relativeOffset;
        var nameLength = BitConverter.ToUInt16(rawBytes, 6);
        var dataSize = BitConverter.ToUInt32(rawBytes, 8);
        var dataOffset = BitConverter.ToUInt32(rawBytes, 12);
        DataTypeRaw = BitConverter.ToUInt32(rawBytes, 16);
        var flags = BitConverter.ToUInt16(rawBytes, 20);
        ValueName = (flags & 1) != 0
            ? Encoding.Latin1.GetString(rawBytes, 24, nameLength)
            : Encoding.Unicode.GetString(rawBytes, 24, nameLength);

        if ((dataSize & 0x80000000) != 0)
        {
            // Four bytes or fewer are held in the offset field itself.
            ValueDataRaw = BitConverter.GetBytes(dataOffset)[..(int)Math.Min(dataSize & 0x7fffffff, 4)];
        }
        else if (dataSize == 0)
        {
            ValueDataRaw = [];
        }
        else
        {
            var cell = registry.GetCellBytes(dataOffset) ?? [];
            if (dataSize > BigDataSegment && cell.Length >= 12 && Encoding.ASCII.GetString(cell, 4, 2) == "db")
            {
                var segments = BitConverter.ToUInt16(cell, 6);
                var list = registry.GetCellBytes(BitConverter.ToUInt32(cell, 8)) ?? [];
                var data = new List<byte>();
                for (var i = 0; i < segments && 8 + i * 4 <= list.Length; i++)
                {
                    var segment = registry.GetCellBytes(BitConverter.ToUInt32(list, 4 + i * 4)) ?? [];
                    data.AddRange(segment.Skip(4).Take((int)Math.Min(BigDataSegment, dataSize - data.Count)));
                }

                ValueDataRaw = data.ToArray();
            }
            else
            {
                ValueDataRaw = cell.Skip(4).Take((int)dataSize).ToArray();
            }
        }
    }

    public byte[] RawBytes { get; }

    public long RelativeOffset { get; }

    public uint DataTypeRaw { get; }

    public string ValueName { get; }

    public byte[] ValueDataRaw { get; }
}

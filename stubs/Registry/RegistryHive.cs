// Stand-in for the Registry hive parser package (not served by any registry here): reads an
// offline Windows registry hive file (regf format) into keys and values, with the members the
// callers use.
using System.Text;
using Registry.Abstractions;
using Registry.Cells;

namespace Registry;

public class RegistryHive
{
    private const int HbinStart = 4096;

    public RegistryHive(byte[] rawBytes, string hivePath)
    {
        FileBytes = rawBytes;
        HivePath = hivePath;
    }

    public RegistryHive(string hivePath) : this(File.ReadAllBytes(hivePath), hivePath)
    {
    }

    public byte[] FileBytes { get; }

    public string HivePath { get; }

    public RegistryKey Root { get; private set; }

    /// <summary>Reads the key tree from the root cell. False when the file is not a regf hive.</summary>
    public bool ParseHive()
    {
        if (FileBytes.Length < HbinStart + 32 || Encoding.ASCII.GetString(FileBytes, 0, 4) != "regf")
        {
            return false;
        }

        var rootOffset = BitConverter.ToUInt32(FileBytes, 0x24);
        Root = ReadKey(rootOffset, null, 0);
        return Root != null;
    }

    /// <summary>
    /// Finds a key by a backslash path, case-insensitively. The path may start with the root key's
    /// name or with "ROOT", which stands for the root key whatever its name. Null when a part is
    /// missing.
    /// </summary>
    public RegistryKey GetKey(string keyPath)
    {
        if (Root == null || string.IsNullOrEmpty(keyPath))
        {
            return null;
        }

        var parts = keyPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var start = parts[0].Equals(Root.KeyName, StringComparison.OrdinalIgnoreCase)
                    || parts[0].Equals("ROOT", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        var key = Root;
        for (var i = start; i < parts.Length && key != null; i++)
        {
            key = key.SubKeys.FirstOrDefault(k => k.KeyName.Equals(parts[i], StringComparison.OrdinalIgnoreCase));
        }

        return key;
    }

    /// <summary>The whole cell (size field included) at an offset relative to the first hbin.</summary>
    internal byte[] GetCellBytes(uint relativeOffset)
    {
        var abs = HbinStart + (long)relativeOffset;
        if (relativeOffset == uint.MaxValue || abs + 4 > FileBytes.Length)
        {
            return null;
        }

        var size = Math.Abs(BitConverter.ToInt32(FileBytes, (int)abs));
        if (size < 4 || abs + size > FileBytes.Length)
        {
            return null;
        }

        return FileBytes.AsSpan((int)abs, size).ToArray();
    }

    private RegistryKey ReadKey(uint offset, RegistryKey parent, int depth)
    {
        var cell = GetCellBytes(offset);
        if (cell == null || depth > 512 || Encoding.ASCII.GetString(cell, 4, 2) != "nk")
        {
            return null;
        }

        var key = new RegistryKey(new NkCellRecord(cell, offset, this), parent);
        var nk = key.NkRecord;

        if (nk.ValueCount > 0)
        {
            var list = GetCellBytes(nk.ValueListOffset);
            for (var i = 0; list != null && i < nk.ValueCount && 4 + i * 4 + 4 <= list.Length; i++)
            {
                var vkOffset = BitConverter.ToUInt32(list, 4 + i * 4);
                var vkCell = GetCellBytes(vkOffset);
                if (vkCell != null && Encoding.ASCII.GetString(vkCell, 4, 2) == "vk")
                {
                    key.Values.Add(new KeyValue(new VkCellRecord(vkCell, vkOffset, this)));
                }
            }
        }

        if (nk.SubkeyCount > 0)
        {
            foreach (var subOffset in ReadSubkeyList(nk.SubkeyListOffset, 0))
            {
                var sub = ReadKey(subOffset, key, depth + 1);
                if (sub != null)
                {
                    key.SubKeys.Add(sub);
                }
            }
        }

        return key;
    }

    /// <summary>Offsets of the nk cells in an lf, lh, li or ri list.</summary>
    private IEnumerable<uint> ReadSubkeyList(uint offset, int depth)
    {
        var cell = GetCellBytes(offset);
        if (cell == null || depth > 8)
        {
            yield break;
        }

        var signature = Encoding.ASCII.GetString(cell, 4, 2);
        int count = BitConverter.ToUInt16(cell, 6);
        var step = signature is "lf" or "lh" ? 8 : 4;
        for (var i = 0; i < count && 8 + i * step + 4 <= cell.Length; i++)
        {
            var entry = BitConverter.ToUInt32(cell, 8 + i * step);
            if (signature == "ri")
            {
                foreach (var nested in ReadSubkeyList(entry, depth + 1))
                {
                    yield return nested;
                }
            }
            else
            {
                yield return entry;
            }
        }
    }
}

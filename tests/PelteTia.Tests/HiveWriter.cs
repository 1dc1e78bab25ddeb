using System.Text;

namespace PelteTia.Tests;

/// <summary>A registry key to write into a hive: its values (name, type, data) and subkeys.</summary>
public record Key(string Name, (string Name, uint Type, byte[] Data)[] Values, params Key[] SubKeys)
{
    public static byte[] Sz(string s) => Encoding.Unicode.GetBytes(s + "\0");
    public static byte[] Multi(params string[] s) => Encoding.Unicode.GetBytes(string.Join("\0", s) + "\0\0");
    public static byte[] Dword(uint n) => BitConverter.GetBytes(n);
}

/// <summary>Writes a regf hive file: a base block and one hive bin of key, value and list cells.</summary>
public static class HiveWriter
{
    public static byte[] Write(Key root)
    {
        var cells = new MemoryStream();
        var rootOffset = WriteKey(cells, root, 0, true);
        var body = cells.ToArray();
        var size = (body.Length + 32 + 4095) & ~4095;
        var bin = new byte[size];
        Encoding.ASCII.GetBytes("hbin").CopyTo(bin, 0);
        BitConverter.GetBytes(size).CopyTo(bin, 8);
        body.CopyTo(bin, 32);
        BitConverter.GetBytes(size - 32 - body.Length).CopyTo(bin, 32 + body.Length); // free cell
        var baseBlock = new byte[4096];
        Encoding.ASCII.GetBytes("regf").CopyTo(baseBlock, 0);
        foreach (var (at, value) in new[] { (4, 1), (8, 1), (20, 1), (24, 5), (32, 1), (36, rootOffset), (40, size), (44, 1) })
        {
            BitConverter.GetBytes(value).CopyTo(baseBlock, at);
        }

        uint checksum = 0;
        for (var i = 0; i < 127; i++)
        {
            checksum ^= BitConverter.ToUInt32(baseBlock, i * 4);
        }

        BitConverter.GetBytes(checksum).CopyTo(baseBlock, 0x1FC);
        return baseBlock.Concat(bin).ToArray();
    }

    private static int Cell(MemoryStream cells, byte[] payload)
    {
        var size = (payload.Length + 4 + 7) & ~7;
        var offset = 32 + (int)cells.Length;
        cells.Write(BitConverter.GetBytes(-size));
        cells.Write(payload);
        cells.Write(new byte[size - 4 - payload.Length]);
        return offset;
    }

    private static void Patch(MemoryStream cells, int cellOffset, int at, int value)
    {
        var position = cells.Position;
        cells.Position = cellOffset - 32 + at;
        cells.Write(BitConverter.GetBytes(value));
        cells.Position = position;
    }

    private static int WriteKey(MemoryStream cells, Key key, int parent, bool root)
    {
        var name = Encoding.Latin1.GetBytes(key.Name);
        var nk = new byte[76 + name.Length];
        Encoding.ASCII.GetBytes("nk").CopyTo(nk, 0);
        BitConverter.GetBytes((ushort)(0x20 | (root ? 4 : 0))).CopyTo(nk, 2);
        BitConverter.GetBytes(parent).CopyTo(nk, 16);
        BitConverter.GetBytes(-1).CopyTo(nk, 28); // subkey list
        BitConverter.GetBytes(-1).CopyTo(nk, 32); // volatile subkey list
        BitConverter.GetBytes(-1).CopyTo(nk, 40); // value list
        BitConverter.GetBytes((ushort)name.Length).CopyTo(nk, 72);
        name.CopyTo(nk, 76);
        var offset = Cell(cells, nk);

        if (key.Values.Length > 0)
        {
            var list = new List<byte>();
            foreach (var (valueName, type, data) in key.Values)
            {
                var vName = Encoding.Latin1.GetBytes(valueName);
                var vk = new byte[20 + vName.Length];
                Encoding.ASCII.GetBytes("vk").CopyTo(vk, 0);
                BitConverter.GetBytes((ushort)vName.Length).CopyTo(vk, 2);
                var inline = data.Length <= 4;
                BitConverter.GetBytes(inline ? (uint)data.Length | 0x80000000 : (uint)data.Length).CopyTo(vk, 4);
                if (inline)
                {
                    data.CopyTo(vk, 8);
                }
                else
                {
                    BitConverter.GetBytes(Cell(cells, data)).CopyTo(vk, 8);
                }

                BitConverter.GetBytes(type).CopyTo(vk, 12);
                BitConverter.GetBytes((ushort)1).CopyTo(vk, 16);
                vName.CopyTo(vk, 20);
                list.AddRange(BitConverter.GetBytes(Cell(cells, vk)));
            }

            Patch(cells, offset, 4 + 36, key.Values.Length);
            Patch(cells, offset, 4 + 40, Cell(cells, list.ToArray()));
        }

        if (key.SubKeys.Length > 0)
        {
            var lf = new List<byte>(Encoding.ASCII.GetBytes("lf"));
            lf.AddRange(BitConverter.GetBytes((ushort)key.SubKeys.Length));
            foreach (var sub in key.SubKeys)
            {
                lf.AddRange(BitConverter.GetBytes(WriteKey(cells, sub, offset, false)));
                lf.AddRange(Encoding.Latin1.GetBytes(sub.Name.PadRight(4, '\0')[..4]));
            }

            Patch(cells, offset, 4 + 20, key.SubKeys.Length);
            Patch(cells, offset, 4 + 28, Cell(cells, lf.ToArray()));
        }

        return offset;
    }
}

// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary): a managed reader and
// writer of the Shell Link Binary File Format (MS-SHLLINK), the .lnk file the shell itself keeps.
using System.Text;

namespace IWshRuntimeLibrary;

/// <summary>
/// The fields of one .lnk file. The target is written as LinkInfo (a local base path); on reading,
/// LinkInfo comes first, then the EnvironmentVariableDataBlock. A LinkTargetIDList is skipped.
/// </summary>
public class ShellLinkFile
{
    private const uint HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8,
        HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80, HasExpIcon = 0x4000;
    private const uint EnvironmentVariableBlock = 0xA0000001, IconEnvironmentBlock = 0xA0000007;
    private static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");

    public string? Target { get; set; }
    public string? Name { get; set; }
    public string? RelativePath { get; set; }
    public string? WorkingDir { get; set; }
    public string? Arguments { get; set; }
    public string? IconLocation { get; set; }
    public int IconIndex { get; set; }
    public uint ShowCommand { get; set; } = 1;
    public ushort HotKey { get; set; }

    public byte[] ToBytes()
    {
        var strings = new[] { (HasName, Name), (HasRelativePath, RelativePath), (HasWorkingDir, WorkingDir),
                              (HasArguments, Arguments), (HasIconLocation, IconLocation) };
        var flags = IsUnicode;
        if (!string.IsNullOrEmpty(Target)) flags |= HasLinkInfo;
        foreach (var (flag, value) in strings)
        {
            if (!string.IsNullOrEmpty(value)) flags |= flag;
        }
        var expIcon = IconLocation?.Contains('%') == true;
        if (expIcon) flags |= HasExpIcon;

        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream, Encoding.Unicode);
        // ShellLinkHeader; attributes, times and size describe the target when it is here.
        w.Write(0x4C);
        w.Write(LinkClsid.ToByteArray());
        w.Write(flags);
        FileSystemInfo? target = File.Exists(Target) ? new FileInfo(Target) : Directory.Exists(Target) ? new DirectoryInfo(Target) : null;
        w.Write(target == null ? 0u : (uint)target.Attributes & 0xFFFF);
        w.Write(target?.CreationTimeUtc.ToFileTimeUtc() ?? 0L);
        w.Write(target?.LastAccessTimeUtc.ToFileTimeUtc() ?? 0L);
        w.Write(target?.LastWriteTimeUtc.ToFileTimeUtc() ?? 0L);
        w.Write((uint)((target as FileInfo)?.Length ?? 0));
        w.Write(IconIndex);
        w.Write(ShowCommand);
        w.Write(HotKey);
        w.Write(new byte[10]);
        if ((flags & HasLinkInfo) != 0)
        {
            w.Write(LinkInfo(Target!));
        }
        foreach (var (flag, value) in strings)
        {
            if ((flags & flag) != 0)
            {
                w.Write((ushort)value!.Length);
                w.Write(Encoding.Unicode.GetBytes(value));
            }
        }
        if (expIcon)
        {
            w.Write(EnvironmentBlock(IconEnvironmentBlock, IconLocation!));
        }
        w.Write(0);
        return stream.ToArray();
    }

    public static ShellLinkFile Read(byte[] data)
    {
        if (data.Length < 0x4C || BitConverter.ToUInt32(data, 0) != 0x4C || new Guid(data.AsSpan(4, 16)) != LinkClsid)
        {
            throw new InvalidDataException("not a shell link (.lnk) file");
        }
        var flags = BitConverter.ToUInt32(data, 20);
        var link = new ShellLinkFile
        {
            IconIndex = BitConverter.ToInt32(data, 56),
            ShowCommand = BitConverter.ToUInt32(data, 60),
            HotKey = BitConverter.ToUInt16(data, 64),
        };
        var at = 0x4C;
        if ((flags & HasLinkTargetIdList) != 0)
        {
            at += 2 + BitConverter.ToUInt16(data, at);
        }
        if ((flags & HasLinkInfo) != 0)
        {
            link.Target = ReadLinkInfo(data, at);
            at += BitConverter.ToInt32(data, at);
        }
        var unicode = (flags & IsUnicode) != 0;
        string? ReadString(uint flag)
        {
            if ((flags & flag) == 0) return null;
            int count = BitConverter.ToUInt16(data, at);
            var bytes = unicode ? count * 2 : count;
            var value = (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(data, at + 2, bytes);
            at += 2 + bytes;
            return value;
        }
        link.Name = ReadString(HasName);
        link.RelativePath = ReadString(HasRelativePath);
        link.WorkingDir = ReadString(HasWorkingDir);
        link.Arguments = ReadString(HasArguments);
        link.IconLocation = ReadString(HasIconLocation);
        // ExtraData blocks until the terminal block (size below 4).
        while (at + 8 <= data.Length && BitConverter.ToUInt32(data, at) is var size && size >= 8)
        {
            if (BitConverter.ToUInt32(data, at + 4) == EnvironmentVariableBlock && link.Target == null)
            {
                link.Target = CString(data.AsSpan(at + 8 + 260, 520), Encoding.Unicode);
            }
            at += (int)size;
        }
        return link;
    }

    /// <summary>
    /// LinkInfo with a VolumeID (fixed drive, no label) and the local base path in ANSI and
    /// Unicode; the common path suffix is empty.
    /// </summary>
    private static byte[] LinkInfo(string path)
    {
        byte[] volumeId = [0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0];
        var ansiPath = Encoding.Latin1.GetBytes(path + "\0");
        var unicodePath = Encoding.Unicode.GetBytes(path + "\0");
        const int headerSize = 0x24;
        var basePathOffset = headerSize + volumeId.Length;
        var suffixOffset = basePathOffset + ansiPath.Length;
        var unicodeBasePathOffset = suffixOffset + 1;
        var unicodeSuffixOffset = unicodeBasePathOffset + unicodePath.Length;
        var size = unicodeSuffixOffset + 2;
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        foreach (var value in new[] { size, headerSize, 1, headerSize, basePathOffset, 0, suffixOffset, unicodeBasePathOffset, unicodeSuffixOffset })
        {
            w.Write(value);
        }
        w.Write(volumeId);
        w.Write(ansiPath);
        w.Write((byte)0);
        w.Write(unicodePath);
        w.Write((short)0);
        return stream.ToArray();
    }

    /// <summary>
    /// The local base path joined with the common path suffix, Unicode where the header holds its
    /// offsets; a network target gives its net name instead of the base path.
    /// </summary>
    private static string? ReadLinkInfo(byte[] data, int at)
    {
        var info = data.AsSpan(at);
        int Int(int offset) => BitConverter.ToInt32(data, at + offset);
        var headerSize = Int(4);
        var linkInfoFlags = Int(8);
        var unicode = headerSize >= 0x24;
        var suffix = unicode ? CString(info[Int(0x20)..], Encoding.Unicode) : CString(info[Int(0x18)..], Encoding.Latin1);
        string basePath;
        if ((linkInfoFlags & 1) != 0)
        {
            basePath = unicode ? CString(info[Int(0x1C)..], Encoding.Unicode) : CString(info[Int(0x10)..], Encoding.Latin1);
        }
        else if ((linkInfoFlags & 2) != 0)
        {
            var network = info[Int(0x14)..];
            var netName = CString(network[BitConverter.ToInt32(network[8..])..], Encoding.Latin1);
            basePath = suffix.Length > 0 ? netName + "\\" : netName;
        }
        else
        {
            return null;
        }
        return basePath + suffix;
    }

    private static byte[] EnvironmentBlock(uint signature, string value)
    {
        var block = new byte[0x314];
        BitConverter.GetBytes(0x314).CopyTo(block, 0);
        BitConverter.GetBytes(signature).CopyTo(block, 4);
        Encoding.Latin1.GetBytes(value[..Math.Min(value.Length, 259)]).CopyTo(block, 8);
        Encoding.Unicode.GetBytes(value[..Math.Min(value.Length, 259)]).CopyTo(block, 8 + 260);
        return block;
    }

    private static string CString(ReadOnlySpan<byte> bytes, Encoding encoding)
    {
        var width = encoding == Encoding.Unicode ? 2 : 1;
        var length = 0;
        while (length + width <= bytes.Length && (bytes[length] != 0 || (width == 2 && bytes[length + 1] != 0)))
        {
            length += width;
        }
        return encoding.GetString(bytes[..length]);
    }
}

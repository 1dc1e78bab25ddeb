using System.Text;
using Xunit;
using DiscUtils;
using DiscUtils.Ntfs;

namespace PelteTia.Tests;

/// <summary>
/// Reads back what a package disk holds: its files, and the entries of its CAP file, found through
/// the directory the CAP footer points to.
/// </summary>
public class CapFile
{
    public List<(string Key, string Value, uint Type, byte[] Data)> Registry { get; } = new();
    public List<(string Orig, string Target, uint Kind)> Maps { get; } = new();
    public List<(string Name, string DisplayName, string BinaryPath, uint Start, string Dependencies)> Services { get; } = new();
    public List<(string Name, string DriverPath, string DependentFiles)> PrinterDrivers { get; } = new();
    public List<string> Printers { get; } = new();

    /// <summary>The disk's files (backslash paths from its volume root) and their bytes.</summary>
    public static Dictionary<string, byte[]> ReadDisk(string vhdPath)
    {
        using var disk = new DiscUtils.Vhd.Disk(vhdPath, FileAccess.Read);
        using var ntfs = new NtfsFileSystem(new VolumeManager(disk).GetLogicalVolumes()[0].Open());
        return ntfs.GetFiles("", "*", SearchOption.AllDirectories)
            .ToDictionary(f => f.Replace('/', '\\'), f => { using var s = ntfs.OpenFile(f, FileMode.Open); var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); });
    }

    public static CapFile Read(byte[] cap)
    {
        var result = new CapFile();
        var reader = new BinaryReader(new MemoryStream(cap), Encoding.Unicode);
        Assert.Equal(0x35306D696C6C73UL, reader.ReadUInt64());
        reader.BaseStream.Position = cap.Length - 16;
        var directory = reader.ReadInt64();
        string Str(long size) => Encoding.Unicode.GetString(reader.ReadBytes((int)size));
        for (var at = directory; ; at += 24)
        {
            reader.BaseStream.Position = at;
            var type = reader.ReadUInt32();
            reader.ReadUInt32();
            reader.ReadUInt64();
            var offset = reader.ReadInt64();
            if (offset == 0)
            {
                return result;
            }

            reader.BaseStream.Position = offset + 24;
            switch (type)
            {
                case 0:
                {
                    reader.ReadUInt32();
                    var dataType = reader.ReadUInt32();
                    var keySize = reader.ReadUInt32();
                    var valueName = Str(reader.ReadUInt32());
                    var key = Str(keySize);
                    result.Registry.Add((key, valueName, dataType, reader.ReadBytes((int)reader.ReadUInt64())));
                    break;
                }
                case 1:
                {
                    reader.ReadUInt32();
                    var kind = reader.ReadUInt32();
                    var target = Str(reader.ReadUInt32());
                    result.Maps.Add((Str(reader.ReadUInt32()), target, kind));
                    break;
                }
                case 4:
                {
                    reader.ReadUInt32();
                    var start = reader.ReadUInt32();
                    reader.ReadUInt32();
                    var sizes = Enumerable.Range(0, 7).Select(_ => reader.ReadUInt32()).ToArray();
                    var strings = sizes.Take(5).Select(s => Str(s)).ToArray();
                    result.Services.Add((strings[0], strings[1], strings[2], start, strings[4]));
                    break;
                }
                case 5:
                {
                    var sizes = Enumerable.Range(0, 14).Select(_ => reader.ReadUInt32()).ToArray();
                    reader.ReadBytes(20);
                    var strings = sizes.Take(7).Select(s => Str(s)).ToArray();
                    result.PrinterDrivers.Add((strings[0], strings[2], strings[6]));
                    break;
                }
                case 7:
                {
                    var sizes = Enumerable.Range(0, 13).Select(_ => reader.ReadUInt32()).ToArray();
                    reader.ReadBytes(64);
                    Str(sizes[2]);
                    result.Printers.Add(Str(sizes[3]));
                    break;
                }
            }
        }
    }
}

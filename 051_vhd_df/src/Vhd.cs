using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using garretec.log;

namespace vhd_df;

/// <summary>
/// Package disks: a VHD file holding one NTFS volume, made and filled with DiscUtils, so it works
/// the same on every system. Mounting gives the volume's files a folder: Mount copies the volume's
/// tree into the folder, and Unmount writes the folder's tree back into the volume and leaves the
/// folder empty, as an unmounted mount point is.
/// </summary>
public static class Vhd
{
    public static void Create(string file, string label, int sizeGb, bool overwrite, bool fixedSize)
    {
        Log.MethodParams(file, label, sizeGb, overwrite, fixedSize);
        if (file.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException($"'{file}': only VHD disks can be made here (no VHDX writer is available)");
        }
        if (!overwrite && File.Exists(file))
        {
            throw new IOException($"'{file}' already exists");
        }

        var capacity = sizeGb * 1024L * 1024 * 1024;
        using var stream = File.Create(file);
        using var disk = fixedSize
            ? DiscUtils.Vhd.Disk.InitializeFixed(stream, Ownership.None, capacity)
            : DiscUtils.Vhd.Disk.InitializeDynamic(stream, Ownership.None, capacity);
        BiosPartitionTable.Initialize(disk, WellKnownPartitionType.WindowsNtfs);
        using (NtfsFileSystem.Format(new VolumeManager(disk).GetLogicalVolumes()[0], label))
        {
        }
    }

    public static void Mount(string file, string folder)
    {
        Log.MethodParams(file, folder);
        Directory.CreateDirectory(folder);
        using var disk = new DiscUtils.Vhd.Disk(file, FileAccess.Read);
        using var ntfs = new NtfsFileSystem(new VolumeManager(disk).GetLogicalVolumes()[0].Open());
        foreach (var dir in ntfs.GetDirectories("", "*", SearchOption.AllDirectories).Where(IsUserEntry))
        {
            Directory.CreateDirectory(ToFolderPath(folder, dir));
        }
        foreach (var path in ntfs.GetFiles("", "*", SearchOption.AllDirectories).Where(IsUserEntry))
        {
            using var source = ntfs.OpenFile(path, FileMode.Open, FileAccess.Read);
            using var destination = File.Create(ToFolderPath(folder, path));
            source.CopyTo(destination);
        }
    }

    public static void Unmount(string file, string folder)
    {
        Log.MethodParams(file, folder);
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException($"'{folder}' is not a mount point of '{file}'");
        }

        using (var disk = new DiscUtils.Vhd.Disk(file, FileAccess.ReadWrite))
        using (var ntfs = new NtfsFileSystem(new VolumeManager(disk).GetLogicalVolumes()[0].Open()))
        {
            // The folder holds the whole volume: what was removed from it goes from the volume too.
            foreach (var dir in ntfs.GetDirectories("").Where(IsUserEntry).ToList())
            {
                ntfs.DeleteDirectory(dir, true);
            }
            foreach (var path in ntfs.GetFiles("").Where(IsUserEntry).ToList())
            {
                ntfs.DeleteFile(path);
            }
            foreach (var dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories))
            {
                ntfs.CreateDirectory(ToVolumePath(folder, dir));
            }
            foreach (var path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                using var source = File.OpenRead(path);
                using var destination = ntfs.OpenFile(ToVolumePath(folder, path), FileMode.Create, FileAccess.ReadWrite);
                source.CopyTo(destination);
            }
        }

        foreach (var dir in Directory.GetDirectories(folder))
        {
            Directory.Delete(dir, true);
        }
        foreach (var path in Directory.GetFiles(folder))
        {
            File.Delete(path);
        }
    }

    public static void Delete(string file)
    {
        Log.MethodParams(file);
        if (File.Exists(file))
        {
            File.Delete(file);
        }
    }

    // NTFS keeps its own files ($MFT, ...) and System Volume Information at the root.
    private static bool IsUserEntry(string path)
    {
        var top = path.TrimStart('\\').Split('\\')[0];
        return !top.StartsWith('$') && !top.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase);
    }

    // A path in the volume ('\' separated) under the folder, and back.
    private static string ToFolderPath(string folder, string volumePath) =>
        Path.Combine(folder, Path.Combine(volumePath.TrimStart('\\').Split('\\')));

    private static string ToVolumePath(string folder, string path) =>
        Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '\\');
}

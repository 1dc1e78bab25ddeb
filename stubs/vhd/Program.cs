// Stand-in for vhd.exe, an outside Windows tool (not served by any registry): creates a dynamic VHD
// holding one NTFS volume, and "mounts" it at a folder. This machine cannot mount the disk itself,
// so the mount point is a plain folder and unmounting writes that folder's tree into the disk's
// NTFS volume, then removes the folder.
//   vhd /c /p <disk> /s <size>M /label <label> [/log <folder>]
//   vhd /p <disk> /m <mount point> [/log <folder>]
//   vhd /p <disk> /u [/log <folder>]
using System.Security.Cryptography;
using System.Text;
using DiscUtils;
using DiscUtils.Ntfs;
using DiscUtils.Partitions;
using DiscUtils.Streams;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i < args.Length; i++)
{
    var takesValue = args[i].ToLowerInvariant() is "/p" or "/m" or "/s" or "/label" or "/log";
    options[args[i]] = takesValue && i + 1 < args.Length ? args[++i] : string.Empty;
}

if (!options.TryGetValue("/p", out var diskPath) || string.IsNullOrEmpty(diskPath))
{
    Console.Error.WriteLine("usage: vhd /c /p <disk> /s <size>M /label <label> | /p <disk> /m <folder> | /p <disk> /u  [/log <folder>]");
    return 2;
}

diskPath = Path.GetFullPath(diskPath);
var stateFile = Path.Combine(Path.GetTempPath(), "vhd-mounts",
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(diskPath)))[..16]);

try
{
    if (options.ContainsKey("/c"))
    {
        var size = options.GetValueOrDefault("/s", "1024M");
        var sizeBytes = long.Parse(size.TrimEnd('M', 'm')) * 1024 * 1024;
        using var stream = File.Create(diskPath);
        using var disk = DiscUtils.Vhd.Disk.InitializeDynamic(stream, Ownership.None, sizeBytes);
        BiosPartitionTable.Initialize(disk, WellKnownPartitionType.WindowsNtfs);
        var volume = new VolumeManager(disk).GetLogicalVolumes()[0];
        using (NtfsFileSystem.Format(volume, options.GetValueOrDefault("/label", "Volume")))
        {
        }

        Log($"created {diskPath} ({size})");
    }
    else if (options.TryGetValue("/m", out var mountPoint))
    {
        Directory.CreateDirectory(mountPoint);
        Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
        File.WriteAllText(stateFile, Path.GetFullPath(mountPoint));
        Log($"mounted {diskPath} at {mountPoint}");
    }
    else if (options.ContainsKey("/u"))
    {
        if (!File.Exists(stateFile))
        {
            Log($"{diskPath} is not mounted");
            return 1;
        }

        var mounted = File.ReadAllText(stateFile);
        using (var disk = new DiscUtils.Vhd.Disk(diskPath, FileAccess.ReadWrite))
        using (var ntfs = new NtfsFileSystem(new VolumeManager(disk).GetLogicalVolumes()[0].Open()))
        {
            foreach (var dir in Directory.GetDirectories(mounted, "*", SearchOption.AllDirectories))
            {
                ntfs.CreateDirectory(ToVolumePath(mounted, dir));
            }

            foreach (var file in Directory.GetFiles(mounted, "*", SearchOption.AllDirectories))
            {
                var target = ToVolumePath(mounted, file);
                var parent = target.Contains('\\') ? target[..target.LastIndexOf('\\')] : string.Empty;
                if (parent.Length > 0)
                {
                    ntfs.CreateDirectory(parent);
                }

                using var source = File.OpenRead(file);
                using var destination = ntfs.OpenFile(target, FileMode.Create, FileAccess.ReadWrite);
                source.CopyTo(destination);
            }
        }

        Directory.Delete(mounted, true);
        File.Delete(stateFile);
        Log($"unmounted {diskPath} from {mounted}");
    }
    else
    {
        Console.Error.WriteLine("vhd: give /c, /m or /u");
        return 2;
    }

    return 0;
}
catch (Exception ex)
{
    Log($"failed: {ex.Message}");
    return 1;
}

// A path under the mount point as a path in the volume; a backslash in a name is a separator there.
static string ToVolumePath(string root, string path) =>
    Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '\\');

void Log(string message)
{
    Console.WriteLine($"vhd: {message}");
    if (options.TryGetValue("/log", out var logDir) && !string.IsNullOrEmpty(logDir))
    {
        Directory.CreateDirectory(logDir);
        File.AppendAllText(Path.Combine(logDir, "vhd.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
    }
}

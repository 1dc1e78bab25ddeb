using System.IO.Compression;
using System.Reflection;
using garretec.log;

#nullable enable

namespace obdetia_installer.Internal;

/// <summary>
/// The suite's programs this installer carries: the embedded payload.zip, packed at build time
/// from bin/ (see obdetia-installer.csproj).
/// </summary>
internal static class FileSystemContent
{
    private const string PayloadResource = "obdetia_installer.payload.zip";

    /// <summary>
    /// Unpacks the payload into path, replacing files of the same name.
    /// </summary>
    public static void Extract(string path)
    {
        Log.MethodParams(path);

        using var zip = OpenPayload();
        Directory.CreateDirectory(path);
        zip.ExtractToDirectory(path, true);
        Log.Info($"extracted {zip.Entries.Count} files to '{path}'");
    }

    /// <summary>
    /// Unpacks the payload into temp, then copies it into installPath. Returns true (reboot
    /// warning) when files already in installPath were replaced, an upgrade.
    /// </summary>
    public static bool Install(string installPath, string temp)
    {
        Log.MethodParams(installPath, temp);

        var staging = Path.Combine(temp, "files");
        Extract(staging);

        var replaced = false;
        foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(installPath, Path.GetRelativePath(staging, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            replaced |= File.Exists(target);
            File.Copy(file, target, true);
        }

        Log.Debug($"installed files to '{installPath}', replaced existing files : {replaced}");
        return replaced;
    }

    /// <summary>
    /// Deletes the payload's files from path, then the folders they leave empty (path too). Other
    /// files (logs, the agents list) stay. A file that cannot be deleted is a warning. Returns true
    /// (reboot warning) when an install was found there.
    /// </summary>
    public static bool Uninstall(string path, string name)
    {
        Log.MethodParams(path, name);

        if (!Directory.Exists(path))
        {
            Log.Debug($"'{path}' does not exist, no {name} files to remove");
            return false;
        }

        using var zip = OpenPayload();
        var found = false;
        foreach (var entry in zip.Entries.Where(e => e.Name != ""))
        {
            var file = Path.Combine(path, entry.FullName);
            if (!File.Exists(file))
            {
                continue;
            }
            found = true;
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                Log.Warn($"unable to delete '{file}' : {ex.GetType().Name} {ex.Message}");
            }
        }

        foreach (var dir in Directory.GetDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).Append(path))
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }

        return found;
    }

    private static ZipArchive OpenPayload()
    {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource)
                     ?? throw new InvalidOperationException($"this build carries no payload ('{PayloadResource}')");
        return new ZipArchive(stream, ZipArchiveMode.Read);
    }
}

// Stand-in for the ZetaLongPaths package (not served by any registry here): a folder path whose
// work System.IO does (.NET handles long paths itself).
using System.IO;

namespace ZetaLongPaths;

public class ZlpDirectoryInfo
{
    public ZlpDirectoryInfo(string path)
    {
        FullName = path;
    }

    public string FullName { get; }

    public string Name => Path.GetFileName(FullName.TrimEnd(Path.DirectorySeparatorChar));

    public bool Exists => Directory.Exists(FullName);

    public void Create() => Directory.CreateDirectory(FullName);

    public ZlpDirectoryInfo GetFullPath() => new ZlpDirectoryInfo(Path.GetFullPath(FullName));

    public ZlpDirectoryInfo Parent => new ZlpDirectoryInfo(Path.GetDirectoryName(FullName.TrimEnd(Path.DirectorySeparatorChar)) ?? FullName);

    public bool IsEmpty => !Directory.EnumerateFileSystemEntries(FullName).Any();

    public void Delete(bool recursive) => Directory.Delete(FullName, recursive);

    public ZlpDirectoryInfo[] GetDirectories() =>
        Directory.GetDirectories(FullName).Select(d => new ZlpDirectoryInfo(d)).ToArray();

    public ZlpFileInfo[] GetFiles() => GetFiles(SearchOption.TopDirectoryOnly);

    public ZlpFileInfo[] GetFiles(SearchOption searchOption) =>
        Directory.GetFiles(FullName, "*", searchOption).Select(f => new ZlpFileInfo(f)).ToArray();

    public override string ToString() => FullName;
}

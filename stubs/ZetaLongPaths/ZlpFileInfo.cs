// Stand-in for the ZetaLongPaths package (not served by any registry here): a file path, a path
// that may be a file or a folder, and the path helpers; System.IO does the work.
using System.IO;

namespace ZetaLongPaths;

public class ZlpFileInfo
{
    public ZlpFileInfo(string path)
    {
        FullName = path;
    }

    public string FullName { get; }

    public string Name => Path.GetFileName(FullName);

    public bool Exists => File.Exists(FullName);

    public long Length => new FileInfo(FullName).Length;

    public void CopyTo(string destinationPath, bool overwrite) => File.Copy(FullName, destinationPath, overwrite);

    public override string ToString() => FullName;
}

public class ZlpFileOrDirectoryInfo
{
    public ZlpFileOrDirectoryInfo(string path)
    {
        FullName = path;
    }

    public string FullName { get; }

    public bool IsDirectory => Directory.Exists(FullName);

    public bool IsFile => File.Exists(FullName);

    public override string ToString() => FullName;
}

public static class ZlpPathHelper
{
    public static string Combine(string path1, string path2) => Path.Combine(path1, path2);

    public static string GetDirectoryPathNameFromFilePath(string filePath) => Path.GetDirectoryName(filePath) ?? string.Empty;
}

/*
 * Local path handling that delegates to System.IO.Path and always reports the Win category.
 */
using System.IO;

namespace garretec.cloud.io.Win;

public class WinPath : IWinPath
{
    public string GetDirectoryName(string path)
    {
        return Path.GetDirectoryName(path);
    }

    public string GetFileName(string path)
    {
        return Path.GetFileName(path);
    }

    public string Combine(string path1, string path2)
    {
        return Path.Combine(path1, path2);
    }

    public FileSystemCategory Category(string path)
    {
        return FileSystemCategory.Win;
    }

    /// <summary>
    /// Local paths have no cloud or bucket, so both are null and the whole path becomes the key.
    /// </summary>
    public void Parse(string path, out string cloud, out string bucket, out string key)
    {
        cloud = null;
        bucket = null;
        key = path;
    }
}

/*
 * Directory operations on the local disk through System.IO. Download copies a whole tree, the
 * listing methods return sorted arrays and an empty array for a missing directory, and both Delete
 * overloads swallow every exception. GetRegion and GetBuckets just return an empty string and an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace garretec.cloud.io.Win;

public class WinDirectory : IWinDirectory
{
    /// <summary>
    /// Works in two passes: first every subdirectory is recreated, so empty folders are copied too,
    /// then every file is copied with overwrite. Paths are joined by plain concatenation, so
    /// destPath must end with a separator exactly when sourcePath does; for example, C:\src and
    /// D:\dst map C:\src\a\b.txt to D:\dst\a\b.txt.
    /// </summary>
    public virtual void Download(string sourcePath, string destPath)
    {
        foreach (var directoryPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
        {
            // Only the leading sourcePath is swapped, so a source name repeated deeper in the
            // tree is kept as is.
            Directory.CreateDirectory(destPath + directoryPath.Substring(sourcePath.Length));
        }

        foreach (var filePath in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
        {
            var destFileName = destPath + filePath.Substring(sourcePath.Length);

            var parentFolder = Directory.GetParent(destFileName).FullName;
            if (!Directory.Exists(parentFolder))
            {
                Directory.CreateDirectory(parentFolder);
            }

            File.Copy(filePath, destFileName, true);
        }
    }

    public void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Directory.Delete without recursion throws for a non-empty directory; the catch swallows
    /// that, so the directory silently stays.
    /// </summary>
    public void Delete(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Any failure, such as a file in use, is swallowed, so the caller cannot tell whether the
    /// delete happened.
    /// </summary>
    public void Delete(string path, bool recursive)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
        }
        catch { }
    }

    public bool Exists(string path)
    {
        return Directory.Exists(path);
    }

    /// <summary>
    /// A missing directory gives an empty array instead of DirectoryNotFoundException. Sorting with
    /// the default string comparer gives an order that does not depend on how the file system
    /// enumerates.
    /// </summary>
    public string[] GetDirectories(string path)
    {
        if (!Directory.Exists(path))
            return Array.Empty<string>();
        else
            return Directory.GetDirectories(path).OrderBy(x => x).ToArray();
    }

    /// <summary>
    /// The same missing-directory and sorting rules hold for every listing overload below.
    /// </summary>
    public string[] GetDirectories(string path, string searchPattern)
    {
        if (!Directory.Exists(path))
            return new string[0];
        else
            return Directory.GetDirectories(path, searchPattern).OrderBy(x => x).ToArray();
    }

    public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
    {
        if (!Directory.Exists(path))
            return new string[0];
        else
            return Directory.GetDirectories(path, searchPattern, searchOption).OrderBy(x => x).ToArray();
    }

    public string[] GetFiles(string path)
    {
        if (!Directory.Exists(path))
            return Array.Empty<string>();
        else
            return Directory.GetFiles(path).OrderBy(x => x).ToArray();
    }

    public string[] GetFiles(string path, string searchPattern)
    {
        if (!Directory.Exists(path))
            return new string[0];
        else
            return Directory.GetFiles(path, searchPattern).OrderBy(x => x).ToArray();
    }

    public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
    {
        if (!Directory.Exists(path))
            return new string[0];
        else
            return Directory.GetFiles(path, searchPattern, searchOption).OrderBy(x => x).ToArray();
    }

    public FileAttributes GetAttributes(string path)
    {
        return new DirectoryInfo(path).Attributes;
    }

    public void SetAttributes(string path, FileAttributes fileAttributes)
    {
        new DirectoryInfo(path).Attributes = fileAttributes;
    }


    public FsDirectoryInfo GetInfo(string path)
    {
        var info = new DirectoryInfo(path);
        return new FsDirectoryInfo
        {
            CreationTimeUtc = info.CreationTimeUtc,
            FullName = info.FullName
        };
    }


    public string GetRegion(string bucketName)
    {
        return string.Empty;
    }

    public List<string> GetBuckets(string initialPath)
    {
        return new List<string>();
    }
}

/*
 * File operations on the local disk through System.IO. Copy and the write methods first create a
 * missing parent folder, Download and Upload both simply call Copy, and the benchmark and tuning
 * methods throw NotSupportedException.
 */
using System;
using System.IO;
using System.Text;

namespace garretec.cloud.io.Win;

public class WinFile : IWinFile
{
    /// <summary>
    /// The parent folder is created first so copying into a new folder works; with overwrite false,
    /// File.Copy throws IOException if destFileName exists.
    /// </summary>
    public void Copy(string sourceFileName, string destFileName, bool overwrite)
    {
        var parentFolder = Directory.GetParent(destFileName).FullName;
        if (!Directory.Exists(parentFolder))
        {
            Directory.CreateDirectory(parentFolder);
        }
        File.Copy(sourceFileName, destFileName, overwrite);
    }

    public void Download(string sourceFileName, string destFileName, bool overwrite)
    {
        Copy(sourceFileName, destFileName, overwrite);
    }

    public virtual void Upload(string sourceFileName, string destFileName, bool overwrite)
    {
        Copy(sourceFileName, destFileName, overwrite);
    }

    /// <summary>
    /// FileMode.Create truncates an existing file, and unlike the write methods it does not create
    /// the parent folder. The caller owns the returned stream and must dispose it.
    /// </summary>
    public Stream CreateWriteFileStream(string path)
    {
        return new FileStream(path, FileMode.Create, FileAccess.Write);
    }

    /// <summary>
    /// FileMode.Open throws FileNotFoundException when the file is missing.
    /// </summary>
    public Stream OpenReadFileStream(string path)
    {
        return new FileStream(path, FileMode.Open, FileAccess.Read);
    }

    public bool Exists(string path)
    {
        return File.Exists(path);
    }

    public void Delete(string path)
    {
        // A missing file is ignored.
        if (File.Exists(path))
            File.Delete(path);
    }

    public FileAttributes GetAttributes(string fileName)
    {
        return new FileInfo(fileName).Attributes;
    }

    public void SetAttributes(string fileName, FileAttributes fileAttributes)
    {
        new FileInfo(fileName).Attributes = fileAttributes;
    }

    /// <summary>
    /// FileInfo.Length throws FileNotFoundException when the file is missing, so this method needs
    /// an existing file.
    /// </summary>
    public FsFileInfo GetInfo(string fileName)
    {
        var info = new FileInfo(fileName);
        return new FsFileInfo
        {
            CreationTimeUtc = info.CreationTimeUtc,
            LastWriteTimeUtc = info.LastWriteTimeUtc,
            FullName = info.FullName,
            Length = info.Length
        };
    }

    public byte[] ReadAllBytes(string path)
    {
        return File.ReadAllBytes(path);
    }

    public string ReadAllText(string path)
    {
        // Without an encoding, File.ReadAllText detects a byte order mark and otherwise reads
        // UTF-8.
        return File.ReadAllText(path);
    }

    public string ReadAllText(string path, Encoding encoding)
    {
        return File.ReadAllText(path, encoding);
    }

    /// <summary>
    /// File.WriteAllBytes creates or overwrites the file once its parent folder exists.
    /// </summary>
    public void WriteAllBytes(string path, byte[] bytes)
    {
        var parentFolder = Directory.GetParent(path).FullName;
        if (!Directory.Exists(parentFolder))
        {
            Directory.CreateDirectory(parentFolder);
        }

        File.WriteAllBytes(path, bytes);
    }

    public void WriteAllText(string path, string contents)
    {
        var parentFolder = Directory.GetParent(path).FullName;
        if (!Directory.Exists(parentFolder))
        {
            Directory.CreateDirectory(parentFolder);
        }

        File.WriteAllText(path, contents);
    }

    public void WriteAllText(string path, string contents, Encoding encoding)
    {
        var parentFolder = Directory.GetParent(path).FullName;
        if (!Directory.Exists(parentFolder))
        {
            Directory.CreateDirectory(parentFolder);
        }

        File.WriteAllText(path, contents, encoding);
    }

    /// <summary>
    /// Benchmarking and tuning are not available for the local disk; callers get
    /// NotSupportedException.
    /// </summary>
    public void BenchUpload(string path, int runs, string sizes)
    {
        throw new NotSupportedException();
    }
    public void BenchDownload(string path, int runs, string sizes)
    {
        throw new NotSupportedException();
    }

    public void TuneUpload(string path, int runs, int fileSize, string concurrencies, string transferSizes)
    {
        throw new NotSupportedException();
    }

    public void TuneDownload(string path, int runs, int fileSize, string concurrencies, string transferSizes)
    {
        throw new NotSupportedException();
    }
}

using System.IO;
using System.Text;

namespace garretec.cloud.io
{
    /// <summary>
    /// Defines file operations.
    /// </summary>
    public interface IFile
    {
        #region Copy-and-Homebrew-Methods

        /// <summary>
        /// Copy local file to local destination.
        /// </summary>
        /// <param name="sourceFileName">Source filename on local file system.</param>
        /// <param name="destFileName">Destination filename on local file system.</param>
        /// <param name="overwrite">Indicate whether or not to overwrite a remote file with the same name.</param>
        void Copy(string sourceFileName, string destFileName, bool overwrite);

        /// <summary>
        /// Copy local file to local destination.
        /// </summary>
        /// <param name="sourceFileName">Source filename on local file system.</param>
        /// <param name="destFileName">Destination filename on local file system.</param>
        /// <param name="overwrite">Indicate whether or not to overwrite a remote file with the same name.</param>
        void Download(string sourceFileName, string destFileName, bool overwrite);

        /// <summary>
        /// Copy target source file to remote destination.
        /// </summary>
        /// <param name="sourceFileName">Source filename on local file system.</param>
        /// <param name="destFileName">Destination filename on the remote file system.</param>
        /// <param name="overwrite">Indicate whether or not to overwrite a remote file with the same name.</param>
        void Upload(string sourceFileName, string destFileName, bool overwrite);

        /// <summary>
        /// Create a writable stream for a file.  Be sure to flush and dispose of the stream when you are done.
        /// </summary>
        /// <param name="path">Path of the file to write.</param>
        /// <returns>Stream compatible with Microsoft's .NET stream API.</returns>
        Stream CreateWriteFileStream(string path);

        /// <summary>
        /// Create a readable stream for a file.  Be sure to flush and dispose of the stream when you are done.
        /// </summary>
        /// <param name="path">Path of the file to open for reading.</param>
        /// <returns>Stream compatible with Microsoft's .NET stream API.</returns>
        Stream OpenReadFileStream(string path);
        #endregion

        #region Synchronous-Methods

        /// <summary>
        /// Check if a file exists.
        /// </summary>
        /// <param name="path">Path of the file.</param>
        /// <returns></returns>
        bool Exists(string path);

        /// <summary>
        /// Delete a file.
        /// </summary>
        /// <param name="path">Path of the file.</param>
        void Delete(string path);

        /// <summary>
        /// Get the attributes of a file object.
        /// </summary>
        /// <param name="fileName">Path to the object.</param>
        /// <returns>Attributes.</returns>
        FileAttributes GetAttributes(string fileName);

        /// <summary>
        /// Set the attributes of a file object.
        /// </summary>
        /// <param name="fileName">Path to the object.</param>
        /// <param name="fileAttributes">File attributes.</param>
        void SetAttributes(string fileName, FileAttributes fileAttributes);

        /// <summary>
        /// Builds a FsFileInfo.
        /// </summary>
        FsFileInfo GetInfo(string fileName);

        /// <summary>
        /// Read all bytes of a file into a byte array.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>Byte array.</returns>
        byte[] ReadAllBytes(string path);

        /// <summary>
        /// Read all text from a file using default encoding of UTF8.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>String.</returns>
        string ReadAllText(string path);

        /// <summary>
        /// Read all text from a file using specified encoding.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="encoding">Specified encoding.</param>
        /// <returns>String.</returns>
        string ReadAllText(string path, Encoding encoding);

        /// <summary>
        /// Write all bytes to a file.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="bytes">Byte array.</param>
        void WriteAllBytes(string path, byte[] bytes);

        /// <summary>
        /// Write all contents to a file using UTF8 Encoding.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="contents">Contents.</param>
        void WriteAllText(string path, string contents);

        /// <summary>
        /// Write all contents to a file using specified encoding.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="contents">Contents.</param>
        /// <param name="encoding">Encoding.</param>
        void WriteAllText(string path, string contents, Encoding encoding);

        /// <summary>
        /// Run an upload throughput benchmark test.
        /// </summary>
        /// <param name="path">Path to the bucket, e.g. S3:/[bucket-name]</param>
        /// <param name="runs">Number of runs per object size.</param>
        /// <param name="sizes">Comma-delimited list of object sizes.</param>
        void BenchUpload(string path, int runs, string sizes);
        /// <summary>
        /// Download counterpart of BenchUpload, taking the same path, run count and comma-separated
        /// size list.
        /// </summary>
        void BenchDownload(string path, int runs, string sizes);

        /// <summary>
        /// Tune your .NET and network configuration for multipart S3 downloads.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <param name="runs">Number of runs.</param>
        /// <param name="fileSize">File size.</param>
        /// <param name="concurrencies">Concurrency.</param>
        /// <param name="transferSizes">Transfer size.</param>
        void TuneDownload(string path, int runs, int fileSize, string concurrencies, string transferSizes);
        /// <summary>
        /// Upload counterpart of TuneDownload, taking the same arguments.
        /// </summary>
        void TuneUpload(string path, int runs, int fileSize, string concurrencies, string transferSizes);

        #endregion
    }
}

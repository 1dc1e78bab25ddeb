using System.Collections.Generic;
using System.IO;

namespace garretec.cloud.io
{
    /// <summary>
    /// Defines directory operations.
    /// </summary>
    public interface IDirectory
    {
        #region Copy-to-Local-File-System

        /// <summary>
        /// Recursively download a directory to a local directory.
        /// </summary>
        /// <param name="sourcePath">Source path, the directory to download.</param>
        /// <param name="destPath">Destination path on local file system.</param>
        void Download(string sourcePath, string destPath);

        #endregion


        #region Synchronous-Methods

        /// <summary>
        /// Create a directory.
        /// </summary>
        /// <param name="path">Path of the directory to create.</param>
        void CreateDirectory(string path);

        /// <summary>
        /// Delete a directory.  Non-recursive.
        /// </summary>
        /// <param name="path">Path of the directory to remove.</param>
        void Delete(string path);

        /// <summary>
        /// Delete a directory.
        /// </summary>
        /// <param name="path">Path of the directory to remove.</param>
        /// <param name="recursive">If true, will delete folder and subfolder contents.</param>
        void Delete(string path, bool recursive);

        /// <summary>
        /// Check for existence of a directory at the specified path.
        /// </summary>
        /// <param name="path">Path of the directory.</param>
        /// <returns></returns>
        bool Exists(string path);

        /// <summary>
        /// Return a list of directories.  This is an immediate enumeration.  Does not perform a recursive retrieval.
        /// </summary>
        /// <param name="path">Path of the directory.</param>
        /// <returns>List of strings representing directory paths.</returns>
        string[] GetDirectories(string path);

        /// <summary>
        /// Return a list of directories using a search pattern, defaults to looking for directories at the
        /// top level only and not performing a recursive search.
        /// </summary>
        /// <param name="path">Path of the directory.</param>
        /// <param name="searchPattern">Pattern to use when searching.</param>
        /// <returns></returns>
        string[] GetDirectories(string path, string searchPattern);

        /// <summary>
        /// Return a list of directories using a search pattern with with option to not perform a recursive search.
        /// </summary>
        /// <param name="path">Path of the directory.</param>
        /// <param name="searchPattern">Pattern to use when searching.</param>
        /// <param name="searchOption">Enumeration, e.g. SearchOption.AllDirectories or SearchOption.TopDirectoryOnly</param>
        /// <returns></returns>
        string[] GetDirectories(string path, string searchPattern, System.IO.SearchOption searchOption);

        /// <summary>
        /// Return all the files in a directory, immediate enumeration.
        /// </summary>
        /// <param name="path">Path of the directory.</param>
        /// <returns></returns>
        string[] GetFiles(string path);

        /// <summary>
        /// Retrieve all files that match the given pattern.
        /// </summary>
        /// <param name="path">Path of the directory.</param>
        /// <param name="searchPattern">Pattern to match.</param>
        /// <returns></returns>
        string[] GetFiles(string path, string searchPattern);

        /// <summary>
        /// Retrieve all files that match the given pattern and optionally be recursive.
        /// </summary>
        /// <param name="path">Path of the directory.</param>
        /// <param name="searchPattern">Pattern to match.</param>
        /// <param name="searchOption">Enumeration, e.g. SearchOption.AllDirectories or SearchOption.TopDirectoryOnly</param>
        /// <returns></returns>
        string[] GetFiles(string path, string searchPattern, System.IO.SearchOption searchOption);

        /// <summary>
        /// Get the attributes of a file or directory object.
        /// </summary>
        /// <param name="path">Path to the object.</param>
        /// <returns>Attributes.</returns>
        FileAttributes GetAttributes(string path);

        /// <summary>
        /// Set the attributes of a file or directory object.
        /// </summary>
        /// <param name="path">Path to the object.</param>
        /// <param name="fileAttributes">File attributes.</param>
        void SetAttributes(string path, FileAttributes fileAttributes);

        /// <summary>
        /// Builds a FsDirectoryInfo.
        /// </summary>
        FsDirectoryInfo GetInfo(string path);

        /// <summary>
        /// Returns the Amazon S3 servicepoint for the directory path provided. For the global servicepoint (s3.amazonaws.com) null is returned. If the path
        /// doesnt specify a region but the present credentials have a region specified then it will return the credentials region.
        /// </summary>
        string GetRegion(string path);

        /// <summary>
        /// Returns list of buckets from root path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public List<string> GetBuckets(string path);

        #endregion
    }
}

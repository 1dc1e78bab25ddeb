using System.IO;


namespace garretec.cloud.io
{
    /// <summary>
    /// Supported filesystem categories
    /// </summary>
    public enum FileSystemCategory
    {
        /// <summary>
        /// Win
        /// </summary>
        Win,
        /// <summary>
        /// Cloud
        /// </summary>
        Cloud,
    }
    /// <summary>
    /// Interface for interacting with file system paths.
    /// </summary>
    public interface IPath
    {
        /// <summary>
        /// Get the directory portion of a path.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>Directory portion.</returns>
        string GetDirectoryName(string path);

        /// <summary>
        /// Get the file name portion of a path.
        /// </summary>
        /// <param name="path">Path.</param>
        /// <returns>File name and extension.</returns>
        string GetFileName(string path);

        /// <summary>
        /// Combine paths.
        /// </summary>
        /// <param name="path1">First path.</param>
        /// <param name="path2">Second path.</param>
        /// <returns>Combined path.</returns>
        string Combine(string path1, string path2);

        /// <summary>
        /// Path type win or cloud
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        FileSystemCategory Category(string path);


        /// <summary>
        /// Get bucket, key, cloud from a cloud path
        /// </summary>
        /// <param name="path">The cloud path</param>
        /// <param name="cloud">Cloud string</param>
        /// <param name="bucket">Bucket</param>
        /// <param name="key">Cloud Key</param>
        void Parse(string path, out string cloud, out string bucket, out string key);
    }
}

namespace garretec.cloud.io
{
    /// <summary>
    /// Defines file system-wide operations.
    /// </summary>
    public interface IFileSystem
    {
        /// <summary>
        /// Directory operations.
        /// </summary>
        IDirectory Directory { get; }

        /// <summary>
        /// File operations.
        /// </summary>
        IFile File { get; }

        /// <summary>
        /// Path operations.
        /// </summary>
        IPath Path { get; }
    }
}

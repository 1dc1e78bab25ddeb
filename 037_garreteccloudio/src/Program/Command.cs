using garretec.cloud.io;
using garretec.cloud.io.AmazonS3;
using garretec.cloud.io.Azure;
using garretec.cloud.io.Cloud;
using garretec.cloud.io.Google;
using garretec.cloud.io.Win;

using Amazon;
using Amazon.S3;
using Amazon.S3.Model;


namespace garretec.cloud.io.Program
{
    /// <summary>
    /// Top-level commands.
    /// </summary>
    public enum Command
    {
        /// <summary>
        /// Help.
        /// </summary>
        Help,
        /// <summary>
        /// Show version.
        /// </summary>
        Version,
        /// <summary>
        /// Operations on files.
        /// </summary>
        File,
        /// <summary>
        /// Operations on directories.
        /// </summary>
        Directory
    };

    /// <summary>
    /// Subcommands.
    /// </summary>
    public enum Subcommand
    {
        /// <summary>
        /// Copy.
        /// </summary>
        Copy,
        /// <summary>
        /// Download.
        /// </summary>
        Download,
        /// <summary>
        /// Upload.
        /// </summary>
        Upload,
        /// <summary>
        /// Exists.
        /// </summary>
        Exists,
        /// <summary>
        /// Delete.
        /// </summary>
        Delete,
        /// <summary>
        /// BenchUpload.
        /// </summary>
        BenchUpload,
        /// <summary>
        /// BenchDownload.
        /// </summary>
        BenchDownload,
        /// <summary>
        /// TuneUpload.
        /// </summary>
        TuneUpload,
        /// <summary>
        /// TuneDownload.
        /// </summary>
        TuneDownload,
        /// <summary>
        /// GetInfo.
        /// </summary>
        GetInfo,
        /// <summary>
        /// ReadBytes.
        /// </summary>
        ReadBytes,
        /// <summary>
        /// ReadText.
        /// </summary>
        ReadText,
        /// <summary>
        /// WriteBytes.
        /// </summary>
        WriteBytes,
        /// <summary>
        /// WriteText.
        /// </summary>
        WriteText,
        /// <summary>
        /// Create.
        /// </summary>
        Create,
        /// <summary>
        /// Directory files.
        /// </summary>
        GetFiles,
        /// <summary>
        /// Directory folders.
        /// </summary>
        GetFolders,
        /// <summary>
        /// Directory region.
        /// </summary>
        GetRegion,
        /// <summary>
        /// Directory root buckets.
        /// </summary>
        GetBuckets
    }
}

namespace VirtFsService.VirtualFs.DiskShadow
{
    /// <summary>
    /// The result of a read/write operation on a disk shadow.
    /// </summary>
    public class ShadowIoResults
    {
        /// <summary>
        /// Gets or sets the read data.
        /// </summary>
        public byte[] Data{ get; set; }

        /// <summary>
        /// Gets or sets the read count. Available on read operations.
        /// </summary>
        public long ReadCount { get; set; }

        /// <summary>
        /// Gets or sets the write count. Available on write operations.
        /// </summary>
        public long WriteCount { get; set; }
    }
}

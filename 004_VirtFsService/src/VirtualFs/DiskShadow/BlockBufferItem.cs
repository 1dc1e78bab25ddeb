namespace VirtFsService.VirtualFs.DiskShadow
{
    /// <summary>
    /// An item containing a cached block of data.
    /// </summary>
    public class BlockBufferItem
    {
        /// <summary>
        /// Gets or sets the block key.
        /// </summary>
        public string BlockKey { get; set; }

        /// <summary>
        /// Gets or sets the data that was read.
        /// </summary>
        public byte[] Data { get; set; }
    }
}

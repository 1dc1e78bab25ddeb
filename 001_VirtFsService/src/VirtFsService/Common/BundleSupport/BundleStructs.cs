/*
 * Binary layouts of the bundle format; BundleReader marshals raw bytes into these structs field by
 * field in declaration order, so reordering or resizing a field changes what is read from disk.
 */
namespace VirtFsService.Common.BundleSupport
{
    public class BundleStructs
    {
        public enum DiskType
        {
            Vhd,
            Vhdx
        }

        public enum CompressionType
        {
            None,
            Lz4
        }

        public enum BlobType
        {
            Ico,
            Xml,
            Install,
            Disk
        }

        public struct BlobHeader
        {
            public long DataSize;
            public long DataType;
        }

        /// <summary>
        /// Sixteen longs, 128 bytes: the magic, six section offsets and nine reserved slots; unsafe
        /// is needed for the fixed buffer.
        /// </summary>
        public unsafe struct BundleFooter
        {
            public long Magic;
            public long HeaderOffset;
            public long IcoOffset;
            public long XmlOffset;
            public long FaOffset;
            public long DiskOffset;
            public long DictionaryOffset;

            public fixed long Reserved[9];
        }

        /// <summary>
        /// Five longs, 40 bytes per dictionary record; a record with DataSize zero ends the
        /// dictionary.
        /// </summary>
        public struct BlockHeader
        {
            public long SourceOffset;
            public long DataOffset;
            public long DataSize;
            public long CompressedDataSize;
            public long UncompressedDataSize;
        }

        public struct DiskHeader
        {
            public DiskType DiskType;
            public CompressionType CompressionType;
            public long DiskSize;
        }
    }
}

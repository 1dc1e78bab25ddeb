/*
 * Reads a bundle's footer, its XML blob and its block dictionary from a file, byte array or
 * stream. The path and array overloads open a stream and hand it to the stream overloads.
 * GetBundleInfo first takes the footer from the last bytes of the stream. If the magic does not
 * match, it asks FooterFinder how far from the end the footer starts and reads it there. The
 * footer's offsets then position the stream, and a dictionary offset past the stream length marks
 * the input as a partial buffer. Structures are copied from raw bytes by marshalling, so the
 * layouts in BundleStructs fix the byte format.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using static VirtFsService.Common.BundleSupport.BundleStructs;

namespace VirtFsService.Common.BundleSupport
{
    /// <summary>
    /// Result of GetBundleInfo: the footer as read and the XML blob bytes, which are empty for a
    /// partial buffer.
    /// </summary>
    public class BundleInfo
    {
        public BundleFooter Footer { get; set; }

        public byte[] BundleXml { get; set; }
    }

    public class BundleReader
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType);

        /// <summary>
        /// FooterFinder writes the same value in decimal; the two must match.
        /// </summary>
        public const int BundleMagic = 0x4C444E42;

        public static BundleInfo GetBundleInfo(string bundlePath)
        {
            using (var bundleFile = File.Open(bundlePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return GetBundleInfo(bundleFile);
            }
        }

        /// <summary>
        /// Arrays shorter than one footer (sixteen longs, 128 bytes) are rejected before any seek
        /// from the end is tried.
        /// </summary>
        public static BundleInfo GetBundleInfo(byte[] bundleData)
        {
            if (bundleData.Length < Marshal.SizeOf(typeof(BundleFooter)))
            {
                throw new ArgumentException("Given data is too small to contain a valid bundle footer.");
            }

            using (var ms = new MemoryStream(bundleData))
            {
                return GetBundleInfo(ms);
            }
        }

        public static BundleInfo GetBundleInfo(Stream bundleFile)
        {
            BundleFooter footer = new BundleFooter();
            int size = Marshal.SizeOf(footer);
            // The footer is first assumed to fill the last size bytes; for a 10,000-byte stream
            // and a 128-byte footer this seeks to position 9,872.
            bundleFile.Seek(-1 * size, SeekOrigin.End);
            // This unmanaged buffer is freed once the footer has been read.
            IntPtr ptr = Marshal.AllocHGlobal(size);
            byte[] bytes = new byte[size];
            try
            {
                bundleFile.Read(bytes, 0, size);
                // Copies the bytes into unmanaged memory so PtrToStructure can lay them out as a
                // BundleFooter, including its fixed reserved buffer.
                Marshal.Copy(bytes, 0, ptr, size);
                footer = (BundleFooter)Marshal.PtrToStructure(ptr, typeof(BundleFooter));

                if (footer.Magic != BundleMagic)
                {
                    FooterFinder footerUtil = new FooterFinder();
                    int footerOffset = footerUtil.FindOffset(bundleFile);

                    if (footerOffset == -1)
                        throw new ArgumentException("Given file is not a valid bundle file.");

                    // footerOffset counts back from the end to the first byte of the magic, which
                    // is also the first byte of the footer; a value of 1,040 puts the stream 1,040
                    // bytes before the end.
                    bundleFile.Seek(-1 * footerOffset, SeekOrigin.End);
                    bundleFile.Read(bytes, 0, size);
                    Marshal.Copy(bytes, 0, ptr, size);
                    footer = (BundleFooter)Marshal.PtrToStructure(ptr, typeof(BundleFooter));

                    if (footer.Magic != BundleMagic)
                        throw new ArgumentException("Unable to locate valid bundle footer in given stream even after signature consideration.");
                }
            }
            finally
            {
                // Runs on every exit, including the exceptions above, so the unmanaged buffer is
                // released within the call.
                Marshal.FreeHGlobal(ptr);
            }

            // A dictionary offset past the end is taken to mean a partial buffer, and the footer
            // is returned without reading any XML.
            if (footer.DictionaryOffset > bundleFile.Length)
            {
                Logger.Info($"Bundle footer XML offset is greater than the file size. " +
                             $"Assuming this is a partial buffer and skipping XML read.");

                return new BundleInfo
                {
                    Footer = footer,
                    BundleXml = Array.Empty<byte>()
                };
            }

            // The XML blob starts with a 16-byte header of two Int64 values, length then type,
            // matching BlobHeader.
            bundleFile.Seek(footer.XmlOffset, SeekOrigin.Begin);

            BinaryReader br = new BinaryReader(bundleFile);

            var blobLength = br.ReadInt64();
            var blobType = br.ReadInt64();

            // The length must be non-negative, fit in an int for the array and the read, and not
            // run past the bytes left after the header, or nothing is allocated.
            if (blobLength < 0 || blobLength > int.MaxValue || blobLength > bundleFile.Length - bundleFile.Position)
                throw new ArgumentException("Bundle XML blob length is outside the bounds of the given stream.");

            bytes = new byte[blobLength];
            bundleFile.Read(bytes, 0, (int)blobLength);

            return new BundleInfo
            {
                Footer = footer,
                BundleXml = bytes
            };
        }

        public static List<BlockHeader> ReadDictionary(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                return ReadDictionary(ms);
            }
        }

        /// <summary>
        /// Reads the footer once only to log the dictionary offset, then reopens the file and reads
        /// it again through the stream overload; failures are logged with the path and rethrown
        /// unchanged.
        /// </summary>
        public static List<BlockHeader> ReadDictionary(string bundleFilePath)
        {
            try
            {
                var bundleInfo = GetBundleInfo(bundleFilePath);

                Logger.Debug($"Got bundle information. Dictionary offset: {bundleInfo.Footer.DictionaryOffset}.");

                using (var bundleFile = File.OpenRead(bundleFilePath))
                {
                    return ReadDictionary(bundleFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error reading dictionary from bundle file: {bundleFilePath}. Error: {ex.Message}.");
                throw;
            }
        }

        public static List<BlockHeader> ReadDictionary(Stream bundleFile)
        {
            List<BlockHeader> blockDictionary = new List<BlockHeader>();

            try
            {
                var bundleInfo = GetBundleInfo(bundleFile);

                // The whole buffer is then read as dictionary from its first byte, but
                // GetBundleInfo above still needs a footer at its end.
                if (bundleInfo.Footer.DictionaryOffset > bundleFile.Length)
                {
                    Logger.Info($"Bundle footer dictionary offset is greater than the file size. " +
                                 $"Assuming this buffer contains only the block dictionary.");

                    bundleFile.Seek(0, SeekOrigin.Begin);
                }
                else
                {
                    bundleFile.Seek(bundleInfo.Footer.DictionaryOffset, SeekOrigin.Begin);
                }

                // Reads 40-byte BlockHeader records one after another until the stream ends or a
                // record has DataSize zero; a last record that is cut short is parsed with its
                // missing bytes left zero.
                while (true)
                {
                    byte[] bytes = new byte[Marshal.SizeOf(typeof(BlockHeader))];

                    // This will happen during partial copy AKA partial hydration requests. We don't want to throw here
                    // because we will end up with a partial data. So we just break out of the while loop and send whatever
                    // we have.
                    if (bundleFile.Read(bytes, 0, bytes.Length) == 0)
                        break;

                    var blockHeader = ByteArrayToStructure<BundleStructs.BlockHeader>(bytes);

                    if (blockHeader.DataSize == 0)
                        break;

                    blockDictionary.Add(blockHeader);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error reading dictionary from bundle stream. Error: {ex.Message}.");
                throw;
            }

            return blockDictionary;
        }

        /// <summary>
        /// Pins the array so the garbage collector cannot move it while its address is marshalled;
        /// the handle is freed on every exit.
        /// </summary>
        private static T ByteArrayToStructure<T>(byte[] bytes) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }

        private static T ReadStruct<T>(FileStream inputFile) where T : struct
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
            inputFile.Read(bytes, 0, bytes.Length);

            return ByteArrayToStructure<T>(bytes);
        }
    }
}

/*
 * Loads entries from capture files into typed records and display rows. The constructor fills
 * CapFiles in one of two ways: it decompresses a single .opt file into a temporary copy, or it
 * opens every .cap file under the given path's directory in order of creation time.
 * GetEntriesByType and GetEntries then walk each stream's directory. For each entry they seek past
 * its header and hand the stream to one of the Get*Entry parsers, which read fixed-size fields
 * with a BinaryReader and then the variable-length strings through GetString or ReadBytes. All
 * parsers share each stream's position, so every entry is read by seeking first and then taking
 * fields strictly in file order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using VirtFsService.Util;
using static VirtFsService.CapSupport.CapFileStream;
using VirtFsService.Common.Util;

namespace VirtFsService.CapSupport
{
    class CapFileReader
    {
        /// <summary>
        /// Streams in the order Initialize added them; both enumeration methods visit them in this
        /// order, so earlier files' entries come first in every list.
        /// </summary>
        protected List<CapFileStream> CapFiles = new List<CapFileStream>();

        public CapFileReader(string filePath)
        {
            Initialize(filePath);
        }

        protected void Initialize(string filePath)
        {
            /*
             * Prepare the set of CAP files from which to read entries.
             */
            if (filePath.ToLower().EndsWith(".opt"))
            {
                // ToLower makes the extension test case-insensitive, so "A.OPT" takes this branch
                // too. The file is opened with optFile set, which skips the CAP magic check
                // because an .opt file starts with an OptHeader instead; the one-element FileInfo
                // array only yields the full path.
                CapFileStream optStream = new CapFileStream((new FileInfo[] { new FileInfo(filePath) })[0].FullName,
                    optFile: true,
                    deleteOnClose: false);
                // Writes the decompressed bytes next to the source as path + ".UNCOMP".
                // DecompressOpt creates that file with CreateNew, so a leftover file of that name
                // makes it throw IOException. It relies on the stream being at position 0, which
                // holds because the optFile constructor reads nothing.
                optStream.DecompressOpt(filePath + ".UNCOMP");
                optStream.Close();
                // The decompressed copy must be a real CAP file, since this constructor checks its
                // magic; DeleteOnClose removes the .UNCOMP file from disk when this stream is
                // closed.
                CapFileStream cfstream = new CapFileStream(filePath + ".UNCOMP", optFile: false, deleteOnClose: true);
                CapFiles.Add(cfstream);
            }
            else
            {
                // For anything other than .opt, the path only selects a directory; the named file
                // itself is read only because it matches the *.cap search like its neighbours.
                string dirName = Path.GetDirectoryName(filePath);
                // A bare file name such as "x.cap" has no directory part, so the reader gets no
                // streams and both enumeration methods return empty lists.
                if (string.IsNullOrEmpty(dirName))
                    return;

                // Subdirectories are searched too, so captures anywhere below the directory are
                // merged into one reader.
                string[] capFiles = Directory.GetFiles(dirName, "*.cap", SearchOption.AllDirectories);

                FileInfo[] capFileInfos = new FileInfo[capFiles.Length];
                for (int i = 0; i < capFiles.Length; i++)
                {
                    capFileInfos[i] = new FileInfo(capFiles[i]);
                }

                // Oldest creation time first. Example: a.cap created at 10:00 and b.cap at 09:00
                // are read as b, then a.
                Array.Sort(capFileInfos, (f1, f2) => f1.CreationTime.CompareTo(f2.CreationTime));

                foreach (FileInfo ci in capFileInfos)
                {
                    // The single-argument constructor throws CapException when a found file's
                    // header magic doesn't match, which aborts the whole construction.
                    CapFiles.Add(new CapFileStream(ci.FullName));
                }
            }
        }

        /// <summary>
        /// The size is a byte count taken from the entry record, not a character count; ReadBytes
        /// checks it against the remaining stream length before StringUtil turns the bytes into a
        /// string.
        /// </summary>
        protected string GetString(CapFileStream stream, uint stringSize)
        {
            byte[] buf = ReadBytes(stream, stringSize);
            return StringUtil.StringFromBytes(buf);
        }

        /// <summary>
        /// Rejects sizes larger than what is left between Position and Length, so a corrupt size
        /// field raises CapException instead of allocating a huge buffer. Example: Length 500,
        /// Position 480 and size 30 give a remaining 20 and throw; size 20 reads exactly to the end
        /// of the file.
        /// </summary>
        private static byte[] ReadBytes(CapFileStream stream, ulong size)
        {
            long remaining = Math.Max(0L, stream.Length - stream.Position);
            if (size > (ulong) remaining)
                throw new CapFileStream.CapException("Entry size exceeds remaining data in CAP file: " + stream.CapFilePath);
            byte[] buf = new byte[size];
            stream.Read(buf, 0, buf.Length);
            return buf;
        }

        /// <summary>
        /// Collects only registry and map entries, parsed into their structs, across all streams in
        /// order; entries of any other kind are passed over.
        /// </summary>
        public void GetEntriesByType(out List<CapFileStream.RegistryEntry> regEntries,
            out List<CapFileStream.MapEntry> mapEntries)
        {
            // Get a list of entries to iterate
            var mapEntryList = new List<CapFileStream.MapEntry>();
            var registryEntryList = new List<CapFileStream.RegistryEntry>();

            foreach (var capFileStream in CapFiles)
            {
                // GetDirectory leaves the position at the directory, so each entry must be sought
                // explicitly before parsing.
                foreach (var entryHeader in capFileStream.GetDirectory())
                {
                    // Jump to the data based on offset
                    capFileStream.Seek((long) entryHeader.Offset + Marshal.SizeOf(entryHeader),
                        SeekOrigin.Begin);

                    // The seek above lands Marshal.SizeOf(EntryHeader) bytes past Offset. That is
                    // 24 bytes: a uint padded to 8, then two ulongs. The parsers therefore start
                    // at the entry body. Example: Offset 1000 puts the body at 1024.
                    switch (entryHeader.EntryType)
                    {
                        case (uint) CapFileStream.EntryKind.Registry:
                        {
                            var entry = GetRegistryEntry(capFileStream, entryHeader);
                            registryEntryList.Add(entry);
                            break;
                        }
                        case (uint) CapFileStream.EntryKind.Map:
                        {
                            var entry = GetMapEntry(capFileStream, entryHeader);
                            mapEntryList.Add(entry);
                            break;
                        }
                    }
                }
            }

            mapEntries = mapEntryList;
            regEntries = registryEntryList;
        }

        /// <summary>
        /// Returns one CapEntry per directory entry of every stream, with EntryType set to the
        /// EntryKind name and EntryData set to a readable summary. Tag holds the parsed struct for
        /// registry, map, service and printer entries. The capFilePath argument is not consulted;
        /// entries come from the streams chosen at construction.
        /// </summary>
        public List<CapEntry> GetEntries(string capFilePath)
        {
            var retList = new List<CapEntry>();
            foreach (var capFileStream in CapFiles)
            {
                var i = 0;
                foreach (var entryHeader in capFileStream.GetDirectory())
                {
                    i++;
                    // Jump to the data based on offset
                    var capEntry = new CapEntry();
                        // A type number outside EntryKind's eight members formats as its digits,
                        // e.g. 9 becomes "9".
                        capEntry.EntryType = ((CapFileStream.EntryKind) (int) entryHeader.EntryType).ToString();
                    capFileStream.Seek((long) entryHeader.Offset + Marshal.SizeOf(entryHeader),
                        SeekOrigin.Begin);

                    switch (entryHeader.EntryType)
                    {
                        // Registry entry
                        case (uint) CapFileStream.EntryKind.Registry:
                        {
                            var entry = GetRegistryEntry(capFileStream, entryHeader);
                            // Placeholder {2} is the data type and {3} the value name, so the text
                            // reads operation, key, value name, type, value. Only RegKind.String
                            // (1) data is decoded, as UTF-16 with trailing NULs trimmed; every
                            // other type shows an empty value.
                            capEntry.EntryData =
                                string.Format(
                                    "Operation: {0}, Key Path: {1}, Value Name: {3}, Data Type: {2}, Value: {4}",
                                    (CapFileStream.RegOperationKind) entry.operation,
                                    entry.key_name,
                                    (CapFileStream.RegKind) entry.data_type,
                                    entry.value_name,
                                    entry.data_type == (uint) CapFileStream.RegKind.String
                                        ? Encoding.Unicode.GetString(entry.data).TrimEnd('\0')
                                        : "");
                            capEntry.Tag = entry;
                            break;
                        }
                        // Map entry
                        case (uint) CapFileStream.EntryKind.Map:
                        {
                            var entry = GetMapEntry(capFileStream, entryHeader);
                            capEntry.EntryData =
                                string.Format("Source: {0}, Target: {1}, Kind: {2}",
                                    entry.orig_path,
                                    entry.target_path,
                                    (CapFileStream.LinkKind) entry.link_kind);
                            capEntry.Tag = entry;
                            break;
                        }
                        // Service entry
                        case (uint) CapFileStream.EntryKind.Service:
                        {
                            // start_type is shown through ServiceStartMode, so 2 prints as
                            // Automatic and 4 as Disabled.
                            var entry = GetServiceEntry(capFileStream, entryHeader);
                            capEntry.EntryData =
                                string.Format("Name: {0}, Display Name: {1}, Start Type: {2}, Dependencies: {3}",
                                    entry.service_name,
                                    entry.display_name,
                                    (ServiceStartMode) entry.start_type,
                                    entry.dependencies);
                            capEntry.Tag = entry;
                            break;
                        }
                        case (uint)CapFileStream.EntryKind.Printer:
                            {
                                var entry = GetPrinterEntry(capFileStream, entryHeader);
                                capEntry.EntryData =
                                    string.Format("Name: {0}",
                                        entry.printer_name);
                                capEntry.Tag = entry;
                                break;
                            }
                        // Com and Fork entries are still added with only EntryType set here; so
                        // are PrinterDriver and PrinterPort entries, which have no case. Their
                        // bodies are not parsed.
                        case (uint)CapFileStream.EntryKind.Com:
                        {
                            break;
                        }
                        case (uint)CapFileStream.EntryKind.Fork:
                        {
                            break;
                        }
                    }
                    retList.Add(capEntry);
                }
            }
            return retList;
        }

        /// <summary>
        /// Reads the fixed part in file order, 13 uints then 7 ulongs, then six strings whose byte
        /// sizes came from that fixed part. The remaining string fields, port, dacl and dev_mode
        /// keep their default values. The BinaryReader and GetString share one stream position, so
        /// the reads must stay in this order.
        /// </summary>
        public CapFileStream.PrinterEntry GetPrinterEntry(CapFileStream capStream, CapFileStream.EntryHeader entry)
        {
            CapFileStream.PrinterEntry printerEntry = new CapFileStream.PrinterEntry();

            BinaryReader binReader = new BinaryReader(capStream);

            printerEntry.dacl_present = binReader.ReadUInt32();
            printerEntry.devmode_present = binReader.ReadUInt32();
            printerEntry.server_name_size = binReader.ReadUInt32();
            printerEntry.printer_name_size = binReader.ReadUInt32();
            printerEntry.share_name_size = binReader.ReadUInt32();
            printerEntry.port_name_size = binReader.ReadUInt32();
            printerEntry.driver_name_size = binReader.ReadUInt32();
            printerEntry.comment_size = binReader.ReadUInt32();
            printerEntry.location_size = binReader.ReadUInt32();
            printerEntry.sep_file_size = binReader.ReadUInt32();
            printerEntry.print_processor_size = binReader.ReadUInt32();
            printerEntry.data_type_size = binReader.ReadUInt32();
            printerEntry.parameters_size = binReader.ReadUInt32();
            printerEntry.attributes = binReader.ReadUInt64();
            printerEntry.priority = binReader.ReadUInt64();
            printerEntry.default_priority = binReader.ReadUInt64();
            printerEntry.start_time = binReader.ReadUInt64();
            printerEntry.until_time = binReader.ReadUInt64();
            printerEntry.status = binReader.ReadUInt64();
            printerEntry.average_ppm = binReader.ReadUInt64();
            printerEntry.server_name = GetString(capStream, printerEntry.server_name_size);
            printerEntry.printer_name = GetString(capStream, printerEntry.printer_name_size);
            printerEntry.share_name = GetString(capStream, printerEntry.share_name_size);
            printerEntry.port_name = GetString(capStream, printerEntry.port_name_size);
            printerEntry.driver_name = GetString(capStream, printerEntry.driver_name_size);
            printerEntry.comment = GetString(capStream, printerEntry.comment_size);

            return printerEntry;
        }

        /// <summary>
        /// Parses a registry record from the current position. An operation above 4 lies outside
        /// RegOperationKind's five values and returns an ERROR placeholder at once. The stream is
        /// then left just past the operation field, which the callers' seek for the next entry
        /// discards.
        /// </summary>
        public CapFileStream.RegistryEntry GetRegistryEntry(CapFileStream stream, CapFileStream.EntryHeader header)
        {
            var retEntry = new CapFileStream.RegistryEntry();
            var reader = new BinaryReader(stream, Encoding.Unicode);
            retEntry.operation = reader.ReadUInt32();
            if (retEntry.operation > 4)
            {
                return new CapFileStream.RegistryEntry()
                {
                    data = new byte[0],
                    data_size = 0,
                    value_name = "ERROR",
                    key_name = "ERROR",
                    key_name_size = 10,
                    operation = 0
                };
            }
            retEntry.data_type = reader.ReadUInt32();
            retEntry.key_name_size = reader.ReadUInt32();
            retEntry.value_name_size = reader.ReadUInt32();
            // The key name size is read before the value name size, but the value name string
            // comes first in the data.
            retEntry.value_name = GetString(stream, retEntry.value_name_size);
            retEntry.key_name = GetString(stream, retEntry.key_name_size);
            // The data length is a 64-bit size after the strings; ReadBytes refuses it if it runs
            // past the end of the file.
            retEntry.data_size = reader.ReadUInt64();
            retEntry.data = ReadBytes(stream, retEntry.data_size);
            return retEntry;
        }

        /// <summary>
        /// Both paths are UTF-16 byte runs preceded by their byte counts, target first; example:
        /// target_size 20 gives ten UTF-16 code units. The original path's size sits between the
        /// two strings, so it can only be read after the target bytes.
        /// </summary>
        public CapFileStream.MapEntry GetMapEntry(CapFileStream stream, CapFileStream.EntryHeader header)
        {
            var retEntry = new CapFileStream.MapEntry();
            var reader = new BinaryReader(stream, Encoding.Unicode);
            retEntry.link_kind = reader.ReadUInt32();

            retEntry.kind = reader.ReadUInt32();
            retEntry.target_size = reader.ReadUInt32();
            byte[] buf = ReadBytes(stream, retEntry.target_size);
            retEntry.target_path = Encoding.Unicode.GetString(buf);

            retEntry.orig_path_size = reader.ReadUInt32();
            buf = ReadBytes(stream, retEntry.orig_path_size);
            retEntry.orig_path = Encoding.Unicode.GetString(buf);

            return retEntry;
        }

        /// <summary>
        /// Ten uint header fields come first, then the seven strings in the same order as their
        /// sizes; service_security_sddl is not read here.
        /// </summary>
        public CapFileStream.ServiceEntry GetServiceEntry(CapFileStream stream, CapFileStream.EntryHeader header)
        {
            var retEntry = new CapFileStream.ServiceEntry();
            var reader = new BinaryReader(stream);
            retEntry.service_type = reader.ReadUInt32();
            retEntry.start_type = reader.ReadUInt32();
            retEntry.error_control = reader.ReadUInt32();
            retEntry.service_name_size = reader.ReadUInt32();
            retEntry.display_name_size = reader.ReadUInt32();
            retEntry.binary_path_size = reader.ReadUInt32();
            retEntry.load_order_group_size = reader.ReadUInt32();
            retEntry.dependencies_size = reader.ReadUInt32();
            retEntry.service_start_name_size = reader.ReadUInt32();
            retEntry.password_size = reader.ReadUInt32();
            retEntry.service_name = GetString(stream, retEntry.service_name_size);
            retEntry.display_name = GetString(stream, retEntry.display_name_size);
            retEntry.binary_path = GetString(stream, retEntry.binary_path_size);
            retEntry.load_order_group = GetString(stream, retEntry.load_order_group_size);
            retEntry.dependencies = GetString(stream, retEntry.dependencies_size);
            retEntry.service_start_name = GetString(stream, retEntry.service_start_name_size);
            retEntry.password = GetString(stream, retEntry.password_size);
            return retEntry;
        }
    }
}

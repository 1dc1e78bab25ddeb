/*
 * Serializes lists of registry, mapping, service, printer driver and printer entries into one
 * binary CAP image held in a memory stream. CreateFromEntries drives the whole write through a
 * single BinaryWriter: a file header, then each kind of entry in a fixed order, then a directory,
 * then a footer. Each entry is written as an entry header followed by its fields. Every entry
 * header is also added to one shared list, so the directory can repeat them after all entries are
 * written. The footer records where the directory starts, so the directory must be written before
 * the footer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using VirtFsService.Extensions;
using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService.CapSupport
{
    /// <summary>
    ///     Provides writing functionality for constructing CAP files in .NET
    /// </summary>
    public class AdvancedCapWriter
    {
        // The printer driver buffer size
        public const int PrinterBufferSize = 256;

        // Constants
        private const ulong CapMagic      = 0x35306D696C6C73;
        /// <summary>
        /// Format version written into the file header right after the magic value.
        /// </summary>
        private const uint  CapVersion    = 1;
        /// <summary>
        /// Logger for the whole class, named after the declaring type found through reflection, so
        /// no type name is hard-coded.
        /// </summary>
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Public Interface

        /// <summary>
        ///     Constructs a CAP file from the provided lists of entries
        /// </summary>
        /// <param name="regEntries">
        ///     The list of registry entries.
        /// </param>
        /// <param name="mapEntries">
        ///     The list of mapped files and directories (DOS Links).
        /// </param>
        /// <param name="serviceEntries">
        ///     The list of services.
        /// </param>
        /// <param name="printerEntries">
        ///     The list of PrintUI specific printer entries.
        /// </param>
        /// <param name="printerDriverEntries">
        ///     The list of printer driver entries.
        /// </param>
        /// <returns>
        ///     A memory stream containing the CAP file
        /// </returns>
        public MemoryStream CreateFromEntries( List<RegistryEntry> regEntries, 
                                               List<MapEntry> mapEntries, 
                                               List<ServiceEntry> serviceEntries,
                                               List<PrinterEntry> printerEntries,
                                               List<PrinterDriverEntry> printerDriverEntries )
        {
            //
            // Init a couple controls
            //
            MemoryStream         memStream = new MemoryStream();
            // The writer is never disposed here, because disposing a BinaryWriter also closes its
            // base stream and the caller needs memStream open.
            BinaryWriter         writer    = new BinaryWriter(memStream);
            // Set by WriteDirectory to the position of the first real directory record and then
            // handed to WriteFooter.
            ulong                dirOffset;
            // Shared accumulator. Every Write*Entries method appends the header of each entry it
            // writes, in stream order, and WriteDirectory replays the list.
            List<EntryHeader>    allHeaders       = new List<EntryHeader>();
            //
            // Write the stream
            //
            Logger.Debug("Writing CAP stream.");
            // The header must come first so that every entry offset recorded afterwards is
            // measured from the start of the stream.
            this.WriteHeader(writer);
            // Map entries are written before the registry list is sorted, so the sort below
            // affects only the registry section.
            this.WriteMapEntries(writer, mapEntries, allHeaders);
            // The registry modifications need sorting to work appropriately
            regEntries.Sort((entry, registryEntry) =>
            {
                // Primary key is key name size in ascending order. For example, entries with key
                // sizes 40, 12 and 40 come out as 12, 40, 40.
                if (entry.key_name_size < registryEntry.key_name_size)
                    return -1;
                if (entry.key_name_size > registryEntry.key_name_size)
                    return 1;
                // Entries whose key sizes are equal are ordered by operation, ascending. A key
                // size of 12 with operations 3 and 1 yields operation 1 first.
                if (entry.operation < registryEntry.operation)
                    return -1;
                if (entry.operation > registryEntry.operation)
                    return 1;
                // Ties on both fields compare equal. List.Sort is not stable, so such entries may
                // end up in any relative order. The sort also reorders the caller's list in place.
                return 0;
            });
            // Registry entries are written in the sorted order, and their headers enter allHeaders
            // in that same order.
            this.WriteRegEntries(writer, regEntries, allHeaders);
            this.WriteServiceEntries(writer, serviceEntries, allHeaders);
            Logger.Debug("Writing printer driver entries.");
            this.WritePrinterDriverEntries(writer, printerDriverEntries, allHeaders);
            Logger.Debug("Writing printer entries.");
            this.WritePrinterEntries(writer, printerEntries, allHeaders);
            // Must run after every entry writer, because it consumes the complete header list and
            // reports the offset the footer needs.
            this.WriteDirectory(writer, allHeaders, out dirOffset);
            // The operation count is the sum of all list counts. Null service, printer driver and
            // printer lists count as zero. The map and registry lists are counted directly. The
            // footer gets a freshly constructed default CapMetadata.
            this.WriteFooter(writer, dirOffset, (ulong)(mapEntries.Count + regEntries.Count + (serviceEntries == null ? 0 : serviceEntries.Count) + (printerDriverEntries == null ? 0 : printerDriverEntries.Count) + (printerEntries == null ? 0 : printerEntries.Count)), new CapMetadata());
            // Pushes any buffered bytes into memStream before its position is reset.
            writer.Flush();
            // Rewinds the stream so the caller reads the CAP image from its first byte.
            memStream.Seek(0, SeekOrigin.Begin);
            Logger.Debug("CAP write complete.");
            return memStream;
        }
        #endregion

        #region Internals

        /// <summary>
        /// Writes a header with type, size and offset all zero, then records dirOffset, then writes
        /// one record per collected header, then a closing all-zero record. dirOffset therefore
        /// points past the leading zero record, at the first real entry. With no entries, it points
        /// straight at the closing zero record.
        /// </summary>
        protected void WriteDirectory(BinaryWriter writer, List<EntryHeader> allHeaders, out ulong dirOffset)
        {
            // Start with a null header
            EntryHeader header = new EntryHeader()
            {
                DataSize  = 0,
                EntryType = 0,
                Offset    = 0
            };

            // Write the null header
            writer.Write(header.EntryType);
            // Four zero bytes follow the type field in every header record, matching the layout
            // the entry writers use.
            writer.Write(new byte[4]);
            writer.Write(header.DataSize);
            writer.Write(header.Offset);
            writer.Flush();

            // Write the directory
            dirOffset = (ulong)writer.BaseStream.Position;
            // Each record repeats the type, padding, data size and offset of its entry exactly as
            // written inline earlier, so a reader can locate any entry from the directory alone.
            foreach (EntryHeader entryHeader in allHeaders)
            {
                Logger.Debug("Directory Entry: Type - " + entryHeader.EntryType + " Data Size - " + entryHeader.DataSize + " Offset - " + entryHeader.Offset);
                writer.Write(entryHeader.EntryType);
                writer.Write(new byte[4]);
                writer.Write(entryHeader.DataSize);
                writer.Write(entryHeader.Offset);
            }
            // Write null terminator
            writer.Write(header.EntryType);
            // Closing zero record, which marks the end of the directory for a reader walking it
            // record by record.
            writer.Write(new byte[4]);
            writer.Write(header.DataSize);
            writer.Write(header.Offset);
        }

        /// <summary>
        /// The metadata bytes are written before the fixed footer fields. A reader can take the
        /// fixed fields at the end of the stream and step back by the stored metadata size to find
        /// the JSON.
        /// </summary>
        protected void WriteFooter(BinaryWriter writer, ulong dirOffset, ulong opCount,CapMetadata metadata)
        {
            // The metadata object is serialized to JSON with Json.NET default settings.
            string serializedMetadata = JsonConvert.SerializeObject(metadata);
            // The JSON is encoded as UTF-16 little-endian, so Metadatasize is a byte count, twice
            // the character count. For example, a 10-character JSON string gives 20.
            byte[] serializedMetadataBytes = Encoding.Unicode.GetBytes(serializedMetadata);
            CapFooter footer = new CapFooter()
            {
                MetadataMagic = CapMagic,
                Metadatasize = serializedMetadataBytes.Length,
                DirectoryOffset = dirOffset,
                OperationCount = opCount
            };
            // The raw metadata bytes are written without a length prefix. Their length is recorded
            // only in the footer field that follows.
            writer.Write(serializedMetadataBytes);
            // The same magic value that opens the file is repeated here, just ahead of the size,
            // directory offset and operation count.
            writer.Write(footer.MetadataMagic);
            writer.Write(footer.Metadatasize);
            writer.Write(footer.DirectoryOffset);
            writer.Write(footer.OperationCount);
        }

        /// <summary>
        /// Writes the magic value, the version and a compression type of zero at the current writer
        /// position. CreateFromEntries calls it first, at offset zero.
        /// </summary>
        protected void WriteHeader(BinaryWriter writer)
        {
            // Construct the header
            CapHeader header = new CapHeader()
            {
                CompressionType = 0,
                Magic           = CapMagic,
                Version         = CapVersion
            };

            // Write the header
            writer.Write(header.Magic);
            // The version immediately follows the magic value.
            writer.Write(header.Version);
            // The compression type is always written as zero by this method.
            writer.Write(header.CompressionType);
        }

        /// <summary>
        /// Writes each map entry as a header followed by its fields. A null list writes nothing and
        /// adds no headers.
        /// </summary>
        protected void WriteMapEntries(BinaryWriter writer, List<MapEntry> maps, List<EntryHeader> headers)
        {
            // No maps defined, nothing to write.
            if (maps == null)
                return;

            // Write out each map in order
            foreach (MapEntry mapEntry in maps)
            {
                // DataSize counts four 4-byte fields plus the two path byte lengths. Offset is the
                // position of this header itself, captured before any of its bytes are written.
                // For example, target_size 20 and orig_path_size 30 give 16 + 20 + 30 = 66.
                EntryHeader entryHeader = new EntryHeader()
                {
                    EntryType = (uint) VirtKinds.MapEntry,
                    DataSize  = (ulong) (Marshal.SizeOf(typeof(uint)) * 4) + mapEntry.target_size + mapEntry.orig_path_size,
                    Offset    = (ulong)writer.BaseStream.Position
                };
                // Write the event header
                writer.Write(entryHeader.EntryType);
                // Four zero padding bytes keep this header identical in layout to the directory
                // records.
                writer.Write(new byte[4]);
                writer.Write(entryHeader.DataSize);
                // The header is written before it is added to the list, and the list keeps the
                // same values, so the directory copy matches the inline copy.
                writer.Write(entryHeader.Offset);

                // Add to total headers to aid in writing the directory once complete
                headers.Add(entryHeader);

                // Write out the map entry itself then
                writer.Write(mapEntry.link_kind);
                // Each path is written as UTF-16 bytes with no terminator added here. Its length
                // comes only from the size field written just before it, so target_size and
                // orig_path_size must match the encoded byte lengths.
                writer.Write(mapEntry.kind);
                writer.Write(mapEntry.target_size);
                writer.Write(Encoding.Unicode.GetBytes(mapEntry.target_path));
                writer.Write(mapEntry.orig_path_size);
                writer.Write(Encoding.Unicode.GetBytes(mapEntry.orig_path));
            }
        }

        /// <summary>
        /// Writes each printer driver entry as a header followed by its fields. A null list writes
        /// nothing.
        /// </summary>
        protected void WritePrinterDriverEntries(BinaryWriter writer, List<PrinterDriverEntry> printerDriverEntries, List<EntryHeader> allHeaders)
        {
            // No printer drivers defined, nothing to write.
            if (printerDriverEntries == null)
                return;

            // Write out each printer driver in order
            foreach (PrinterDriverEntry printerDriverEntry in printerDriverEntries)
            {
                PrinterDriverEntry entry = printerDriverEntry;
                Logger.Debug("Writing entry for printer driver: " + entry.name);
                // DataSize counts fifteen 4-byte fields, one marshalled FILETIME and one ulong,
                // plus the fourteen string sizes. These are the fields written below, in that
                // order.
                EntryHeader header = new EntryHeader()
                {
                    EntryType = (uint)VirtKinds.PrinterDriverEntry,
                    DataSize = (ulong)((Marshal.SizeOf(typeof(uint)) * 15) + Marshal.SizeOf(typeof(System.Runtime.InteropServices.ComTypes.FILETIME)) + Marshal.SizeOf(typeof(ulong))) + entry.name_size +
                        entry.environment_size +
                        entry.driver_path_size +
                        entry.data_file_size +
                        entry.config_file_size +
                        entry.help_file_size +
                        entry.dependent_files_size + 
                        entry.monitor_name_size +
                        entry.default_data_size +
                        entry.previous_names_size +
                        entry.mfg_name_size +
                        entry.oem_url_size +
                        entry.hardware_id_size +
                        entry.provider_size,
                    Offset = (ulong)writer.BaseStream.Position
                };
                // Write the event header
                writer.Write(header.EntryType);
                // Same padding as every other header record.
                writer.Write(new byte[4]);
                writer.Write(header.DataSize);
                writer.Write(header.Offset);

                // Add to total headers to aid in writing the directory once complete
                allHeaders.Add(header);

                // All fourteen size fields are written first, followed by the fixed fields and
                // then the fourteen strings in the same order. A reader must consume the sizes
                // before it can split the string block.
                writer.Write(entry.name_size);
                writer.Write(entry.environment_size);
                writer.Write(entry.driver_path_size);
                writer.Write(entry.data_file_size);
                writer.Write(entry.config_file_size);
                writer.Write(entry.help_file_size);
                writer.Write(entry.dependent_files_size);
                writer.Write(entry.monitor_name_size);
                writer.Write(entry.default_data_size);
                writer.Write(entry.previous_names_size);
                writer.Write(entry.mfg_name_size);
                writer.Write(entry.oem_url_size);
                writer.Write(entry.hardware_id_size);
                writer.Write(entry.provider_size);
                writer.Write(entry.version);
                // The driver date is written as its high part first, then its low part.
                writer.Write(entry.driver_date.dwHighDateTime);
                writer.Write(entry.driver_date.dwLowDateTime);
                writer.Write(entry.driver_version);
                // Each string goes through the GetBytes extension and is written without any
                // separator. Its corresponding size field must equal the resulting byte count for
                // a reader to split the strings correctly.
                writer.Write(entry.name.GetBytes());
                writer.Write(entry.environment.GetBytes());
                writer.Write(entry.driver_path.GetBytes());
                writer.Write(entry.data_file.GetBytes());
                writer.Write(entry.config_file.GetBytes());
                writer.Write(entry.help_file.GetBytes());
                writer.Write(entry.dependent_files.GetBytes());
                writer.Write(entry.monitor_name.GetBytes());
                writer.Write(entry.default_data.GetBytes());
                writer.Write(entry.previous_names.GetBytes());
                writer.Write(entry.mfg_name.GetBytes());
                writer.Write(entry.oem_url.GetBytes());
                writer.Write(entry.hardware_id.GetBytes());
                writer.Write(entry.provider.GetBytes());
            }
        }

        /// <summary>
        /// Writes each printer entry as a header, then fixed fields, variable strings, fixed-width
        /// port strings, and optionally ACL and DEVMODE blocks. A null list writes nothing.
        /// </summary>
        protected void WritePrinterEntries(BinaryWriter writer, List<PrinterEntry> printerEntries, List<EntryHeader> allHeaders)
        {
            // No printers defined, nothing to write.
            if (printerEntries == null)
                return;

            // Write out each printer in order
            foreach (PrinterEntry printer in printerEntries)
            {
                PrinterEntry entry = printer;
                Logger.Debug("Writing entry for printer: " + entry.printer_name + ".");
                // DataSize counts eight ulong and thirteen uint fixed fields and the eleven string
                // sizes. It adds the marshalled sizes of the port entry, the ACL structure and
                // DEVMODE.
                EntryHeader header = new EntryHeader()
                {
                    EntryType = (uint)VirtKinds.PrinterEntry,
                    DataSize = (ulong)((Marshal.SizeOf(typeof(ulong)) * 8) + (Marshal.SizeOf(typeof(uint)) * 13)) + entry.server_name_size + entry.printer_name_size + entry.share_name_size + entry.port_name_size + entry.driver_name_size + entry.comment_size + entry.location_size + entry.sep_file_size + entry.print_processor_size + entry.data_type_size + entry.parameters_size + (ulong)Marshal.SizeOf(typeof(PrinterPortEntry)) + (ulong)Marshal.SizeOf(typeof(CapFileStream.Acl)) + (ulong)Marshal.SizeOf(typeof(DEVMODE)),
                    Offset = (ulong)writer.BaseStream.Position
                };
                // Write the event header
                writer.Write(header.EntryType);
                writer.Write(new byte[4]);
                writer.Write(header.DataSize);
                writer.Write(header.Offset);

                // Add to total headers to aid in writing the directory once complete
                allHeaders.Add(header);

                Logger.Debug("(Printer) Writing values for printer: " + entry.printer_name + ".");
                // The two presence flags come first. They control whether the ACL and DEVMODE
                // blocks are written at the end of this entry.
                writer.Write(entry.dacl_present);
                writer.Write(entry.devmode_present);
                writer.Write(entry.server_name_size);
                writer.Write(entry.printer_name_size);
                writer.Write(entry.share_name_size);
                writer.Write(entry.port_name_size);
                writer.Write(entry.driver_name_size);
                writer.Write(entry.comment_size);
                writer.Write(entry.location_size);
                writer.Write(entry.sep_file_size);
                writer.Write(entry.print_processor_size);
                writer.Write(entry.data_type_size);
                writer.Write(entry.parameters_size);
                writer.Write(entry.attributes);
                writer.Write(entry.priority);
                writer.Write(entry.default_priority);
                writer.Write(entry.start_time);
                writer.Write(entry.until_time);
                writer.Write(entry.status);
                writer.Write(entry.jobs);
                writer.Write(entry.average_ppm);

                Logger.Debug("(Printer) Writing strings for printer: " + entry.printer_name + ".");
                // The eleven strings follow in the same order as their size fields above. They
                // have no separators, so their lengths come only from those fields.
                writer.Write(entry.server_name.GetBytes());
                writer.Write(entry.printer_name.GetBytes());
                writer.Write(entry.share_name.GetBytes());
                writer.Write(entry.port_name.GetBytes());
                writer.Write(entry.driver_name.GetBytes());
                writer.Write(entry.comment.GetBytes());
                writer.Write(entry.location.GetBytes());
                writer.Write(entry.sep_file.GetBytes());
                writer.Write(entry.print_processor.GetBytes());
                writer.Write(entry.data_type.GetBytes());
                writer.Write(entry.parameters.GetBytes());

                // Write the port information next
                Logger.Debug("(Printer) Writing port information for printer: " + entry.printer_name + ".");
                // The five port strings use GetBytesFixed with PrinterBufferSize, so each occupies
                // a width that does not depend on its text.
                writer.Write(entry.port.port_name.GetBytesFixed(AdvancedCapWriter.PrinterBufferSize));
                writer.Write(entry.port.monitor_name.GetBytesFixed(AdvancedCapWriter.PrinterBufferSize));
                writer.Write(entry.port.monitor_environemnt.GetBytesFixed(AdvancedCapWriter.PrinterBufferSize));
                writer.Write(entry.port.monitor_dll.GetBytesFixed(AdvancedCapWriter.PrinterBufferSize));
                writer.Write(entry.port.description.GetBytesFixed(AdvancedCapWriter.PrinterBufferSize));
                writer.Write(entry.port.port_type);

                // The ACL header fields are written only when the flag is exactly 1. Any other
                // value skips them.
                if (entry.dacl_present == 1)
                {
                    Logger.Debug("(Printer) Writing ACL information for printer: " + entry.printer_name + ".");
                    writer.Write(entry.dacl.AclRevision);
                    writer.Write(entry.dacl.Sbz1);
                    writer.Write(entry.dacl.AclSize);
                    writer.Write(entry.dacl.AceCount);
                    writer.Write(entry.dacl.Sbz2);
                }

                // DEVMODE is written only when its flag is exactly 1, after the ACL block if that
                // was written.
                if (entry.devmode_present == 1)
                {
                    Logger.Debug("(Printer) Writing DEVMODE information for printer: " + entry.printer_name + ".");
                    // The device name goes into a zeroed 64-byte buffer, so shorter names are
                    // zero-padded to a fixed width.
                    byte[] buffer = new byte[64];
                    byte[] deviceName = entry.dev_mode.dmDeviceName.GetBytes();
                    // Array.Copy throws ArgumentException when the encoded name exceeds 64 bytes,
                    // which aborts the whole write.
                    Array.Copy(deviceName, buffer, deviceName.Length);
                    Logger.Debug("(Printer) Wrote name portion of dev mode name information for printer: " + entry.printer_name + ".");
                    writer.Write(buffer);
                    writer.Write(entry.dev_mode.dmSpecVersion);
                    writer.Write(entry.dev_mode.dmDriverVersion);
                    writer.Write(entry.dev_mode.dmSize);
                    writer.Write(entry.dev_mode.dmDriverExtra);
                    // dmFields is cast to int before writing, so exactly four bytes are written
                    // regardless of its declared type.
                    writer.Write((int)entry.dev_mode.dmFields);
                    writer.Write(entry.dev_mode.dmOrientation);
                    writer.Write(entry.dev_mode.dmPaperSize);
                    writer.Write(entry.dev_mode.dmPaperLength);
                    writer.Write(entry.dev_mode.dmPaperWidth);
                    writer.Write(entry.dev_mode.dmScale);
                    writer.Write(entry.dev_mode.dmCopies);
                    writer.Write(entry.dev_mode.dmDefaultSource);
                    writer.Write(entry.dev_mode.dmPrintQuality);
                    writer.Write(entry.dev_mode.dmPosition.x);
                    writer.Write(entry.dev_mode.dmPosition.y);
                    writer.Write(entry.dev_mode.dmDisplayOrientation);
                    writer.Write(entry.dev_mode.dmDisplayFixedOutput);
                    writer.Write(entry.dev_mode.dmColor);
                    writer.Write(entry.dev_mode.dmDuplex);
                    writer.Write(entry.dev_mode.dmYResolution);
                    writer.Write(entry.dev_mode.dmTTOption);
                    writer.Write(entry.dev_mode.dmCollate);
                    Logger.Debug("(Printer) Writing form name information for printer: " + entry.printer_name + ".");
                    // The form name is handled like the device name: it is zero-padded into 64
                    // bytes, and the copy throws if the encoded form name is longer.
                    byte[] formBuffer = new byte[64];
                    byte[] formName = entry.dev_mode.dmFormName.GetBytes();
                    Array.Copy(formName,formBuffer,formName.Length);
                    writer.Write(formBuffer);
                    // The remaining DEVMODE fields are written in declaration-like order after the
                    // form name.
                    writer.Write(entry.dev_mode.dmLogPixels);
                    writer.Write(entry.dev_mode.dmBitsPerPel);
                    writer.Write(entry.dev_mode.dmPelsWidth);
                    writer.Write(entry.dev_mode.dmPelsHeight);
                    writer.Write(entry.dev_mode.dmDisplayFlags);
                    writer.Write(entry.dev_mode.dmNup);
                    writer.Write(entry.dev_mode.dmDisplayFrequency);
                }
            }
        }

        /// <summary>
        ///     Writes all registry entries out
        /// </summary>
        /// <param name="writer">
        ///     Pre-opened binary writer for writing registry entries to
        /// </param>
        /// <param name="regs">
        ///     All registry entries we want to place into the stream 
        /// </param>
        /// <param name="headers">
        ///     Headers representing the registry modifications as logical entries
        /// </param>
        protected void WriteRegEntries(BinaryWriter writer, List<RegistryEntry> regs, List<EntryHeader> headers)
        {
            // No registry entries defined, nothing to write.
            if (regs == null)
                return;

            // Write out each registry entry in order
            foreach (RegistryEntry regEntry in regs)
            {
                // DataSize counts four 4-byte fields, the key, value-name and data byte lengths,
                // and one ulong. For example, key 24, value name 10 and data 4 give 16 + 24 + 10 +
                // 4 + 8 = 62.
                EntryHeader entryHeader = new EntryHeader()
                {
                    EntryType = (uint) VirtKinds.RegistryEntry,
                    DataSize  = (ulong) (Marshal.SizeOf(typeof(uint)) * 4) + regEntry.key_name_size + regEntry.value_name_size + regEntry.data_size + (ulong)Marshal.SizeOf(typeof(ulong)),
                    Offset    = (ulong)writer.BaseStream.Position
                };

                // Write the event header
                writer.Write(entryHeader.EntryType);
                // Same four-byte padding as the other header writers.
                writer.Write(new byte[4]);
                writer.Write(entryHeader.DataSize);
                writer.Write(entryHeader.Offset);

                // Registry headers enter the shared list in the sorted order applied by
                // CreateFromEntries.
                headers.Add(entryHeader);

                // Write the registry entry
                writer.Write(regEntry.operation);
                // The size of the key name is written before the size of the value name. The
                // strings themselves come in the opposite order below: value name first, then key
                // name.
                writer.Write(regEntry.data_type);
                writer.Write(regEntry.key_name_size);
                writer.Write(regEntry.value_name_size);

                // write any names in nameed registry key paths
                if( regEntry.value_name_size > 0)
                    writer.Write(Encoding.Unicode.GetBytes(regEntry.value_name));
                
                // write the registry key path by path
                writer.Write(Encoding.Unicode.GetBytes(regEntry.key_name));
                // The data size is written even when no data follows. When data is null or its
                // size is zero, the entry ends right after this field.
                writer.Write(regEntry.data_size);

                // If the registry value had data as part of the operation then write it
                if (regEntry.data != null && regEntry.data_size > 0)
                    writer.Write(regEntry.data);
            }
        }

        /// <summary>
        /// Writes each service entry as a header followed by three fixed fields, seven sizes and up
        /// to seven strings. A null list writes nothing.
        /// </summary>
        protected void WriteServiceEntries(BinaryWriter writer, List<ServiceEntry> serviceEntries, List<EntryHeader> allHeaders)
        {
            // No services defined, nothing to write.
            if (serviceEntries == null)
                return;

            // Write out each service in order
            foreach (ServiceEntry servEntry in serviceEntries)
            {
                Logger.Debug("Writing entry for service: " + servEntry.service_name);
                // DataSize counts ten 4-byte fields, which are the three fixed values and seven
                // sizes, plus the seven string byte lengths.
                EntryHeader header = new EntryHeader()
                {
                    EntryType = (uint)VirtKinds.ServiceEntry,
                    DataSize  = (ulong)(Marshal.SizeOf(typeof(uint)) * 10) + servEntry.service_name_size + servEntry.display_name_size + servEntry.binary_path_size + servEntry.load_order_group_size + servEntry.dependencies_size + servEntry.service_start_name_size + servEntry.password_size,
                    Offset    = (ulong)writer.BaseStream.Position
                };

                // Write the event header
                writer.Write(header.EntryType);
                writer.Write(new byte[4]);
                writer.Write(header.DataSize);
                writer.Write(header.Offset);

                // Add to total headers to aid in writing the directory once complete
                allHeaders.Add(header );

                // Write the service entry
                writer.Write(servEntry.service_type);
                // The seven size fields are written before any string, in the same order as the
                // strings that follow.
                writer.Write(servEntry.start_type);
                writer.Write(servEntry.error_control);
                writer.Write(servEntry.service_name_size);
                writer.Write(servEntry.display_name_size);
                writer.Write(servEntry.binary_path_size);
                writer.Write(servEntry.load_order_group_size);
                writer.Write(servEntry.dependencies_size);
                writer.Write(servEntry.service_start_name_size);
                writer.Write(servEntry.password_size);

                // Null or empty strings are skipped entirely. Each skipped string's size field
                // must be zero so that a reader still finds the next string at the right position.
                if (!string.IsNullOrEmpty(servEntry.service_name))
                {
                    writer.Write(Encoding.Unicode.GetBytes(servEntry.service_name));
                }
                if (!string.IsNullOrEmpty(servEntry.display_name))
                {
                    writer.Write(Encoding.Unicode.GetBytes(servEntry.display_name));
                }
                if (!string.IsNullOrEmpty(servEntry.binary_path))
                {
                    writer.Write(Encoding.Unicode.GetBytes(servEntry.binary_path));
                }
                if (!string.IsNullOrEmpty(servEntry.load_order_group))
                {
                    writer.Write(Encoding.Unicode.GetBytes(servEntry.load_order_group));
                }
                if (!string.IsNullOrEmpty(servEntry.dependencies))
                {
                    writer.Write(Encoding.Unicode.GetBytes(servEntry.dependencies));
                }
                if (!string.IsNullOrEmpty(servEntry.service_start_name))
                {
                    writer.Write(Encoding.Unicode.GetBytes(servEntry.service_start_name));
                }
                if (!string.IsNullOrEmpty(servEntry.password))
                {
                    writer.Write(Encoding.Unicode.GetBytes(servEntry.password));
                }
            }
        }

        /// <summary>
        ///     Returns a proper byte array for a REG_MULTI_SZ
        /// </summary>
        /// <param name="multiSz">
        ///     A string containing 0x00 seperators for the strings
        /// </param>
        /// <returns>
        ///     A byte array representing the strings
        /// </returns>
        public byte[] GetMultiSzBytes( string multiSz )
        {
            // Begin with a blank list
            List<byte> byteList = new List<byte>();

            // Walk the multiSz string and append each character's UTF-16 bytes in turn.
            foreach (Char c in multiSz)
                byteList.AddRange(BitConverter.GetBytes(c));

            // Return the properly multi string
            return byteList.ToArray();
        }


        /// <summary>
        ///     Returns a byte array representing a UNICODE string
        /// </summary>
        /// <param name="inputString">
        ///     The input string to convert to a byte array
        /// </param>
        /// <returns>
        ///     A byte array representing the UNICODE string version of those bytes (utf-16-le)
        /// </returns>
        public byte[] GetStrBytes( string inputString )
        {
            // Its a blank string
            if( string.IsNullOrEmpty(inputString))
                return new byte[0];

            // Return the byte array for all the bytes
            return Encoding.Unicode.GetBytes(inputString);
        }
        #endregion
    }
}

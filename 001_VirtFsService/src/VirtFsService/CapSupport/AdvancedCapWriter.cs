/*
 * Serializes path map, registry, service, printer driver and printer entries into one in-memory
 * binary stream, and rewrites the JSON metadata at the end of an existing file in that format.
 * CreateFromEntries drives the write in this order: a header with magic, version and compression
 * type; each group of entries, every entry with its own inline header; a directory that repeats
 * every inline header in write order; and finally the metadata and a fixed footer holding the
 * directory offset and entry count. The entry writers share one BinaryWriter and one header list,
 * and each writer appends to the list as it goes. The directory therefore lists entries in exactly
 * the order the writers were called. UpdateCapMetadata depends on the footer layout produced by
 * WriteFooter to find and replace only the trailing metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;
using Newtonsoft.Json;
using VirtFsService.ErrorHandling;
using VirtFsService.Extensions;
using VirtFsService.Util.Native;
using Win32FindFile = VirtFsService.Util.Native.Win32FindFile;
using VirtFsService.Common.Util;
using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService.CapSupport
{
    public class AdvancedCapWriter
    {
        /// <summary>
        /// Fixed length passed to GetBytesFixed for each of the five port strings in a printer
        /// entry.
        /// </summary>
        public const int PrinterBufferSize = 256;
        /// <summary>
        /// Written as the first value of the header and as the metadata marker in the footer;
        /// UpdateCapMetadata compares the footer's marker against it to decide whether metadata is
        /// already present.
        /// </summary>
        private const ulong CapMagic = 14971420243946611UL;
        
        /// <summary>
        /// Stored in the header right after the magic value.
        /// </summary>
        private const uint CapVersion = 1;
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Entries are written in a fixed group order (maps, registry, services, printer drivers,
        /// printers), and the directory lists them in that same order. The map, service, driver and
        /// printer lists may be null and count as empty; the registry list is sorted here, so it
        /// must be non-null.
        /// </summary>
        public MemoryStream CreateFromEntries(List<RegistryEntry> regEntries, List<MapEntry> mapEntries, List<ServiceEntry> serviceEntries, List<PrinterEntry> printerEntries, List<PrinterDriverEntry> printerDriverEntries)
        {
            // Returned to the caller rather than disposed; the BinaryWriter is also left
            // undisposed, because disposing it would close this stream.
            MemoryStream memStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memStream);
            // Collects the inline header of each entry in write order so WriteDirectory can repeat
            // them.
            List<EntryHeader> headers = new List<EntryHeader>();
            Logger.Debug("Writing CAP stream.");
            WriteHeader(writer);

            WriteMapEntries(writer, mapEntries, headers);
            
            // Sorts the caller's list in place: shorter key names come first, and keys of equal
            // length are ordered by operation. For key names of 4 and 10 characters, the
            // 4-character one is written first whatever the operations.
            regEntries.Sort(delegate(RegistryEntry x, RegistryEntry y)
            {
                var lenComp = x.key_name.Length.CompareTo(y.key_name.Length);
                if (lenComp != 0)
                {
                    return lenComp;
                }

                return x.operation.CompareTo(y.operation);
            });
            WriteRegEntries(writer, regEntries, headers);
            WriteServiceEntries(writer, serviceEntries, headers);
            Logger.Debug("Writing printer driver entries.");
            WritePrinterDriverEntries(writer, printerDriverEntries, headers);
            Logger.Debug("Writing printer entries.");
            WritePrinterEntries(writer, printerEntries, headers);

            ulong dirOffset;
            // Must run after every entry group, since it writes the headers collected so far and
            // records where the directory starts.
            WriteDirectory(writer, headers, out dirOffset);

            // The operation count is the total number of entries written, with null lists counted
            // as zero; for example, 2 maps, 5 registry values and no other lists give 7. A new
            // default CapMetadata is stored, which UpdateCapMetadata can later replace.
            WriteFooter(writer, dirOffset, (ulong)((mapEntries?.Count ?? 0) + regEntries.Count + (serviceEntries?.Count ?? 0) + (printerDriverEntries?.Count ?? 0) + (printerEntries?.Count ?? 0)), new CapMetadata());
            writer.Flush();
            // Rewinds so the caller can read the stream from the header without seeking.
            memStream.Seek(0, SeekOrigin.Begin);

            Logger.Debug("CAP write complete.");
            return memStream;
        }

        /// <summary>
        /// Replaces the metadata of an existing file in place while keeping its directory offset
        /// and entry count. An IOException is logged and rethrown as VirtFsException, other
        /// exceptions propagate unchanged, and the file is closed in every case.
        /// </summary>
        public void UpdateCapMetadata(string capFile, CapMetadata update)
        {
            FileStream stream = null;
            try
            {
                stream = File.Open(capFile, FileMode.Open, FileAccess.ReadWrite);
                // Reads the footer through the same open stream; existingMetadata is used only for
                // logging.
                var footer = AdvancedCapReader.GetFooterAndMetadata(capFile, stream, out var existingMetadata);
                
                // Check for existing metadata.
                Logger.Debug("Got existing metadata from file (if present): " + (existingMetadata?.Id ?? "No metadata present."));
                
                // Metadata counts as present only when the footer carries the magic value and a
                // positive size.
                if (footer.MetadataMagic == CapMagic && footer.Metadatasize > 0)
                {
                    Logger.Debug($"Replacing existing metadata with new metadata. Existing metadata size: {footer.Metadatasize} bytes.");
                    // Moves back over the fixed footer fields, taken here as the last 28 bytes,
                    // and over the old metadata, so the new metadata starts where the old one did.
                    stream.Seek(-28 - footer.Metadatasize, SeekOrigin.End);
                }
                else
                {
                    Logger.Debug("No metadata present in file: " + capFile + ". Updating with given metadata.");
                    // Without metadata, writing starts at the fixed footer fields, so the new
                    // metadata is placed in front of a rewritten footer.
                    stream.Seek(-28, SeekOrigin.End);
                }
                
                // leaveOpen is true so this writer does not close the stream that the finally
                // block closes; the encoding only affects string writes, and WriteFooter makes
                // none.
                WriteFooter(new BinaryWriter(stream, Encoding.Unicode, true), footer.DirectoryOffset, footer.OperationCount, update);
                // Truncates at the end of the new footer, dropping leftover bytes when the new
                // metadata is shorter than the old one; when it is longer, the file simply grows.
                stream.SetLength(stream.Position);
            }
            catch (IOException ex)
            {
                Logger.Error("Failed to update CAP metadata. Error: " + ex.Message);
                throw new VirtFsException();
            }
            finally
            {
                stream?.Close();
            }
        }


        /// <summary>
        /// Writes the directory as a run of entry headers framed by an all-zero header before and
        /// after. dirOffset returns the position of the first real header, just past the leading
        /// zero header. Each record has the same layout as an inline header: type, four zero
        /// padding bytes, data size, offset.
        /// </summary>
        protected void WriteDirectory(BinaryWriter writer, List<EntryHeader> allHeaders, out ulong dirOffset)
        {
            var dirHeader = new EntryHeader() { DataSize = 0, EntryType = 0, Offset = 0 };
            writer.Write(dirHeader.EntryType);
            writer.Write(new byte[4]);
            writer.Write(dirHeader.DataSize);
            writer.Write(dirHeader.Offset);

            // Flushes so that BaseStream.Position includes everything the writer has produced
            // before it is read.
            writer.Flush();
            dirOffset = (ulong)writer.BaseStream.Position;
            // Offsets in these records point at the inline headers written earlier, so a reader
            // can jump straight to any entry; with an empty list the two zero headers are
            // adjacent.
            foreach (var entry in allHeaders)
            {
                var header = entry;
                Logger.Debug("Directory Entry: Type - " + header.EntryType + " Data Size - " + header.DataSize + " Offset - " + header.Offset);
                writer.Write(header.EntryType);
                writer.Write(new byte[4]); // Padding
                writer.Write(header.DataSize);
                writer.Write(header.Offset);
            }

            // The trailing zero header marks the end of the directory.
            writer.Write(dirHeader.EntryType);
            writer.Write(new byte[4]);
            writer.Write(dirHeader.DataSize);
            writer.Write(dirHeader.Offset);
        }

        /// <summary>
        /// Writes the metadata as UTF-16 JSON, followed by the fixed footer fields: magic, metadata
        /// byte length, directory offset and operation count. Because the length comes after the
        /// metadata, a reader finds the metadata by counting back from the end of the file.
        /// </summary>
        protected void WriteFooter(BinaryWriter writer, ulong dirOffset, ulong opCount, CapMetadata metadata)
        {
            var strMetadata = JsonConvert.SerializeObject(metadata);
            byte[] strMetaBytes = Encoding.Unicode.GetBytes(strMetadata);
            var footer = new CapFooter();
            footer.MetadataMagic = CapMagic;
            // This is a byte count, not a character count: a 20-character JSON string gives 40.
            footer.Metadatasize = strMetaBytes.Length;
            footer.DirectoryOffset = dirOffset;
            footer.OperationCount = opCount;
            writer.Write(strMetaBytes);
            writer.Write(footer.MetadataMagic);
            writer.Write(footer.Metadatasize);
            writer.Write(footer.DirectoryOffset);
            writer.Write(footer.OperationCount);
        }

        /// <summary>
        /// Writes the leading magic value, version and compression type; 0 is the only compression
        /// type this writer produces.
        /// </summary>
        protected void WriteHeader(BinaryWriter writer)
        {
            var header = new CapHeader();
            header.CompressionType = 0;
            header.Magic = CapMagic;
            header.Version = CapVersion;
            writer.Write(header.Magic);
            writer.Write(header.Version);
            writer.Write(header.CompressionType);
        }

        /// <summary>
        /// For each map, writes an inline header and then the body, and adds the header to the
        /// shared list; a null list writes nothing.
        /// </summary>
        protected void WriteMapEntries(BinaryWriter writer, List<MapEntry> maps, List<EntryHeader> headers)
        {
            if (maps == null)
            {
                return;
            }
            
            foreach (var map in maps)
            {
                var mapHeader = new EntryHeader();
                mapHeader.EntryType = (uint)EntryType.EntryType_Mapping;

                // Counts four uint-sized fields plus both path sizes, taken from the entry rather
                // than recomputed. Each size must equal the UTF-16 byte count of the path written
                // below: a 4-character target path needs target_size 8, giving 16 + 8 +
                // orig_path_size.
                mapHeader.DataSize = (ulong)(4 * Marshal.SizeOf(typeof(uint))) + map.target_size + map.orig_path_size;
                // The offset is the position of this header itself, not of the body that follows
                // it.
                mapHeader.Offset = (ulong)writer.BaseStream.Position;
                
                writer.Write(mapHeader.EntryType);
                writer.Write(new byte[4]); // Padding
                writer.Write(mapHeader.DataSize);
                writer.Write(mapHeader.Offset);
                headers.Add(mapHeader);

                writer.Write(map.link_kind);
                writer.Write(map.kind);
                writer.Write(map.target_size);
                writer.Write(Encoding.Unicode.GetBytes(map.target_path));
                writer.Write(map.orig_path_size);
                writer.Write(Encoding.Unicode.GetBytes(map.orig_path));
            }
        }

        /// <summary>
        /// Writes one inline header and body per driver, in the same pattern as WriteMapEntries; a
        /// null list writes nothing.
        /// </summary>
        protected void WritePrinterDriverEntries(BinaryWriter writer, List<PrinterDriverEntry> printerDriverEntries, List<EntryHeader> allHeaders)
        {
            if (printerDriverEntries == null)
            {
                return;
            }

            foreach (var printerDriver in printerDriverEntries)
            {
                var drv = printerDriver;
                Logger.Debug("Writing entry for printer driver: " + drv.name);
                var driverHeader = new EntryHeader();
                driverHeader.EntryType = (uint)EntryType.EntryType_PrinterDriver;

                // Counts fifteen uint-sized slots, matching the fourteen size fields and version
                // written below, plus the driver date and a 64-bit slot for driver_version. It
                // then adds each string size from the entry, so those sizes must match what
                // GetBytes produces for the strings.
                driverHeader.DataSize = (ulong)(15 * Marshal.SizeOf(typeof(uint)) + Marshal.SizeOf(typeof(Win32FindFile.FILETIME)) + Marshal.SizeOf(typeof(ulong))) +
                                        drv.name_size +
                                        drv.environment_size +
                                        drv.driver_path_size +
                                        drv.data_file_size +
                                        drv.config_file_size +
                                        drv.help_file_size +
                                        drv.dependent_files_size +
                                        drv.monitor_name_size +
                                        drv.default_data_size +
                                        drv.previous_names_size +
                                        drv.mfg_name_size +
                                        drv.oem_url_size +
                                        drv.hardware_id_size +
                                        drv.provider_size;
                driverHeader.Offset = (ulong)writer.BaseStream.Position;

                writer.Write(driverHeader.EntryType);
                writer.Write(new byte[4]); // Padding
                writer.Write(driverHeader.DataSize);
                writer.Write(driverHeader.Offset);
                allHeaders.Add(driverHeader);

                // All sizes come before any string, so a reader knows each string's length before
                // reaching it; the strings follow in the same order as their sizes.
                writer.Write(drv.name_size);
                writer.Write(drv.environment_size);
                writer.Write(drv.driver_path_size);
                writer.Write(drv.data_file_size);
                writer.Write(drv.config_file_size);
                writer.Write(drv.help_file_size);
                writer.Write(drv.dependent_files_size);
                writer.Write(drv.monitor_name_size);
                writer.Write(drv.default_data_size);
                writer.Write(drv.previous_names_size);
                writer.Write(drv.mfg_name_size);
                writer.Write(drv.oem_url_size);
                writer.Write(drv.hardware_id_size);
                writer.Write(drv.provider_size);
                writer.Write(drv.version);
                // The FILETIME is written high part first, then low part.
                writer.Write(drv.driver_date.dwHighDateTime);
                writer.Write(drv.driver_date.dwLowDateTime);
                writer.Write(drv.driver_version);
                
                writer.Write(drv.name.GetBytes());
                writer.Write(drv.environment.GetBytes());
                writer.Write(drv.driver_path.GetBytes());
                writer.Write(drv.data_file.GetBytes());
                writer.Write(drv.config_file.GetBytes());
                writer.Write(drv.help_file.GetBytes());
                writer.Write(drv.dependent_files.GetBytes());
                writer.Write(drv.monitor_name.GetBytes());
                writer.Write(drv.default_data.GetBytes());
                writer.Write(drv.previous_names.GetBytes());
                writer.Write(drv.mfg_name.GetBytes());
                writer.Write(drv.oem_url.GetBytes());
                writer.Write(drv.hardware_id.GetBytes());
                writer.Write(drv.provider.GetBytes());
            }
        }

        /// <summary>
        /// Writes one inline header and body per printer; a null list writes nothing. The body
        /// holds the numeric fields, the variable-length strings and the port block. An ACL block
        /// follows only when dacl_present is 1, and a DEVMODE block only when devmode_present is 1.
        /// </summary>
        protected void WritePrinterEntries(BinaryWriter writer, List<PrinterEntry> printerEntries, List<EntryHeader> allHeaders)
        {
            if (printerEntries == null)
            {
                return;
            }
            
            foreach (var printerEntry in printerEntries)
            {
                var printer = printerEntry;
                Logger.Debug("Writing entry for printer: " + printer.printer_name + ".");
                var printerHeader = new EntryHeader();
                printerHeader.EntryType = (uint)EntryType.EntryType_Printer;

                // Eight 64-bit and thirteen 32-bit slots cover the twenty-one numeric fields
                // written first, from dacl_present to average_ppm. The eleven string sizes and the
                // marshalled sizes of the port, ACL and DEVMODE structures are added to these.
                printerHeader.DataSize = (ulong)(8 * Marshal.SizeOf(typeof(ulong)) + 13 * Marshal.SizeOf(typeof(uint))) + printer.server_name_size + 
                                         printer.printer_name_size + 
                                         printer.share_name_size + 
                                         printer.port_name_size + 
                                         printer.driver_name_size + 
                                         printer.comment_size + 
                                         printer.location_size + 
                                         printer.sep_file_size + 
                                         printer.print_processor_size + 
                                         printer.data_type_size + 
                                         printer.parameters_size + 
                                         (ulong)Marshal.SizeOf(typeof(PrinterPortEntry)) +
                                         (ulong)Marshal.SizeOf(typeof(CapFileStream.Acl)) +
                                         (ulong)Marshal.SizeOf(typeof(DEVMODE));
                printerHeader.Offset = (ulong)writer.BaseStream.Position;
                
                writer.Write(printerHeader.EntryType);
                writer.Write(new byte[4]); // Padding
                writer.Write(printerHeader.DataSize);
                writer.Write(printerHeader.Offset);
                allHeaders.Add(printerHeader);
                
                Logger.Debug("(Printer) Writing values for printer: " + printer.printer_name + ".");
                
                writer.Write(printer.dacl_present);
                writer.Write(printer.devmode_present);
                writer.Write(printer.server_name_size);
                writer.Write(printer.printer_name_size);
                writer.Write(printer.share_name_size);
                writer.Write(printer.port_name_size);
                writer.Write(printer.driver_name_size);
                writer.Write(printer.comment_size);
                writer.Write(printer.location_size);
                writer.Write(printer.sep_file_size);
                writer.Write(printer.print_processor_size);
                writer.Write(printer.data_type_size);
                writer.Write(printer.parameters_size);
                writer.Write(printer.attributes);
                writer.Write(printer.priority);
                writer.Write(printer.default_priority);
                writer.Write(printer.start_time);
                writer.Write(printer.until_time);
                writer.Write(printer.status);
                writer.Write(printer.jobs);
                writer.Write(printer.average_ppm);
                
                Logger.Debug("(Printer) Writing strings for printer: " + printer.printer_name + ".");
                
                writer.Write(printer.server_name.GetBytes());
                writer.Write(printer.printer_name.GetBytes());
                writer.Write(printer.share_name.GetBytes());
                writer.Write(printer.port_name.GetBytes());
                writer.Write(printer.driver_name.GetBytes());
                writer.Write(printer.comment.GetBytes());
                writer.Write(printer.location.GetBytes());
                writer.Write(printer.sep_file.GetBytes());
                writer.Write(printer.print_processor.GetBytes());
                writer.Write(printer.data_type.GetBytes());
                writer.Write(printer.parameters.GetBytes());
                
                Logger.Debug("(Printer) Writing port information for printer: " + printer.printer_name + ".");
                // Each of the five port strings goes through GetBytesFixed with PrinterBufferSize
                // as the fixed length; port_type follows them.
                writer.Write(printer.port.port_name.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.monitor_name.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.monitor_environemnt.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.monitor_dll.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.description.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.port_type);

                // Write optional DACL portion.
                if (printer.dacl_present == 1)
                {
                    Logger.Debug("(Printer) Writing ACL information for printer: " + printer.printer_name + ".");
                    // Only the ACL header fields are written, in the order revision, Sbz1, size,
                    // ACE count, Sbz2; no ACE data follows.
                    writer.Write(printer.dacl.AclRevision);
                    writer.Write(printer.dacl.Sbz1);
                    writer.Write(printer.dacl.AclSize);
                    writer.Write(printer.dacl.AceCount);
                    writer.Write(printer.dacl.Sbz2);
                }
                
                // Write optional DEVMODE portion.
                if (printer.devmode_present == 1)
                {
                    Logger.Debug("(Printer) Writing DEVMODE information for printer: " + printer.printer_name + ".");
                    // The device name goes into a zero-filled 64-byte buffer so the field has a
                    // fixed width. Array.Copy throws if GetBytes returns more than 64 bytes.
                    byte[] devBytes = new byte[64];
                    var nameBytes = printer.dev_mode.dmDeviceName.GetBytes();
                    Array.Copy(nameBytes, devBytes, nameBytes.Length);
                    
                    Logger.Debug("(Printer) Wrote name portion of dev mode name information for printer: " + printer.printer_name + ".");

                    writer.Write(devBytes);
                    
                    writer.Write(printer.dev_mode.dmSpecVersion);
                    writer.Write(printer.dev_mode.dmDriverVersion);
                    writer.Write(printer.dev_mode.dmSize);
                    writer.Write(printer.dev_mode.dmDriverExtra);
                    // dmFields is cast to int so it is written as four bytes.
                    writer.Write((int)printer.dev_mode.dmFields);
                    writer.Write(printer.dev_mode.dmOrientation);
                    writer.Write(printer.dev_mode.dmPaperSize);
                    writer.Write(printer.dev_mode.dmPaperLength);
                    writer.Write(printer.dev_mode.dmPaperWidth);
                    writer.Write(printer.dev_mode.dmScale);
                    writer.Write(printer.dev_mode.dmCopies);
                    writer.Write(printer.dev_mode.dmDefaultSource);
                    writer.Write(printer.dev_mode.dmPrintQuality);
                    // The position is written as its x coordinate, then its y coordinate.
                    writer.Write(printer.dev_mode.dmPosition.x);
                    writer.Write(printer.dev_mode.dmPosition.y);
                    writer.Write(printer.dev_mode.dmDisplayOrientation);
                    writer.Write(printer.dev_mode.dmDisplayFixedOutput);
                    writer.Write(printer.dev_mode.dmColor);
                    writer.Write(printer.dev_mode.dmDuplex);
                    writer.Write(printer.dev_mode.dmYResolution);
                    writer.Write(printer.dev_mode.dmTTOption);
                    writer.Write(printer.dev_mode.dmCollate);
                 
                    Logger.Debug("(Printer) Writing form name information for printer: " + printer.printer_name + ".");
                    // The form name uses the same zero-filled 64-byte slot and throws the same way
                    // for a longer name.
                    byte[] formBytes = new byte[64];
                    var formNameBytes = printer.dev_mode.dmFormName.GetBytes();
                    Array.Copy(formNameBytes, formBytes, formNameBytes.Length);
               
                    writer.Write(formBytes);
                    
                    writer.Write(printer.dev_mode.dmLogPixels);
                    writer.Write(printer.dev_mode.dmBitsPerPel);
                    writer.Write(printer.dev_mode.dmPelsWidth);
                    writer.Write(printer.dev_mode.dmPelsHeight);
                    writer.Write(printer.dev_mode.dmDisplayFlags);
                    writer.Write(printer.dev_mode.dmNup);
                    writer.Write(printer.dev_mode.dmDisplayFrequency);
                }
            }
        }

        /// <summary>
        /// Writes one inline header and body per registry value, in the order CreateFromEntries
        /// sorted them; a null list writes nothing.
        /// </summary>
        protected void WriteRegEntries(BinaryWriter writer, List<RegistryEntry> regs, List<EntryHeader> headers)
        {
            if (regs == null)
            {
                return;
            }

            foreach (var reg in regs)
            {
                Logger.Debug($"Registry entry: {reg.key_name}. Data size: {reg.data_size}. Original data size: {reg.original_data_size}. Data kind: {reg.data_type}. Data: {reg.data?.Length}. Value name: {reg.value_name}");
                var regHeader = new EntryHeader();
                regHeader.EntryType = (uint)EntryType.EntryType_Registry;

                // Counts four uint-sized fields, the key and value name sizes, the data length and
                // an 8-byte length field. original_data_size takes precedence over data_size when
                // it is set. For example, key_name_size 20, value_name_size 10 and data_size 8
                // give 16 + 20 + 10 + 8 + 8 = 62.
                regHeader.DataSize = (ulong)(4 * Marshal.SizeOf(typeof(uint)) + reg.key_name_size + reg.value_name_size) +
                                     (reg.original_data_size ?? reg.data_size) +
                                     (ulong)Marshal.SizeOf(typeof(ulong));
                regHeader.Offset = (ulong)writer.BaseStream.Position;
                
                writer.Write(regHeader.EntryType);
                writer.Write(new byte[4]); // Padding
                writer.Write(regHeader.DataSize);
                writer.Write(regHeader.Offset);
                headers.Add(regHeader);
                
                writer.Write(reg.operation);
                writer.Write(reg.data_type);
                writer.Write(reg.key_name_size);
                writer.Write(reg.value_name_size);
                
                // The value name is skipped when its size is zero, so the key name then follows
                // the sizes directly.
                if (reg.value_name_size > 0)
                {
                    writer.Write(Encoding.Unicode.GetBytes(reg.value_name));
                }
                writer.Write(Encoding.Unicode.GetBytes(reg.key_name));
                // The same length counted in DataSize is stored ahead of the data.
                writer.Write(reg.original_data_size ?? reg.data_size);

                // Data bytes are written only when data is non-null and data_size is positive. The
                // count is original_data_size when set, so data must hold at least that many bytes
                // or Write throws.
                if (reg.data != null && reg.data_size > 0)
                {
                    writer.Write(reg.data, 0, (int)(reg.original_data_size ?? reg.data_size));
                }
            }
        }
        
        /// <summary>
        /// Writes one inline header and body per service; a null list writes nothing. Each string
        /// is written only when it is non-empty, so the matching size field should be zero for an
        /// empty string.
        /// </summary>
        protected void WriteServiceEntries(BinaryWriter writer, List<ServiceEntry> serviceEntries, List<EntryHeader> allHeaders)
        {
            if (serviceEntries == null)
            {
                return;
            }
            
            foreach (var serviceEntry in serviceEntries)
            {
                Logger.Debug("Writing entry for service: " + serviceEntry.service_name);
                var newDisplayName = serviceEntry.display_name;
                var newDisplayNameSize = serviceEntry.display_name_size;
                // A non-empty SDDL is carried inside the display name between double square
                // brackets, and the size is recomputed in UTF-16 bytes. Display name "Svc" with
                // SDDL "D:" becomes "Svc[[D:]]": 9 characters, size 18.
                if (!string.IsNullOrEmpty(serviceEntry.service_security_sddl))
                {
                    Logger.Debug("Appending service SDDL to displayname.");
                    newDisplayName += "[[" + serviceEntry.service_security_sddl + "]]";
                    newDisplayNameSize = Convert.ToUInt32(Encoding.Unicode.GetByteCount(newDisplayName));
                }
                var serviceHeader = new EntryHeader();
                serviceHeader.EntryType = (uint)EntryType.EntryType_Service;
                
                // Ten uint-sized slots match the three service fields and seven sizes written
                // below; the display name counts with its adjusted size.
                serviceHeader.DataSize = (ulong)(10 * Marshal.SizeOf(typeof(uint))) + 
                                        serviceEntry.service_name_size + 
                                        newDisplayNameSize + 
                                        serviceEntry.binary_path_size + 
                                        serviceEntry.load_order_group_size + 
                                        serviceEntry.dependencies_size + 
                                        serviceEntry.service_start_name_size + 
                                        serviceEntry.password_size;
                serviceHeader.Offset = (ulong)writer.BaseStream.Position;
                
                writer.Write(serviceHeader.EntryType);
                writer.Write(new byte[4]); // Padding
                writer.Write(serviceHeader.DataSize);
                writer.Write(serviceHeader.Offset);
                allHeaders.Add(serviceHeader);
                
                writer.Write(serviceEntry.service_type);
                writer.Write(serviceEntry.start_type);
                writer.Write(serviceEntry.error_control);
                writer.Write(serviceEntry.service_name_size);
                writer.Write(newDisplayNameSize);
                writer.Write(serviceEntry.binary_path_size);
                writer.Write(serviceEntry.load_order_group_size);
                writer.Write(serviceEntry.dependencies_size);
                writer.Write(serviceEntry.service_start_name_size);
                writer.Write(serviceEntry.password_size);
                
                if (!string.IsNullOrEmpty(serviceEntry.service_name))
                {
                    writer.Write(Encoding.Unicode.GetBytes(serviceEntry.service_name));
                }
                
                if (!string.IsNullOrEmpty(newDisplayName))
                {
                    writer.Write(Encoding.Unicode.GetBytes(newDisplayName));
                }
                
                if (!string.IsNullOrEmpty(serviceEntry.binary_path))
                {
                    writer.Write(Encoding.Unicode.GetBytes(serviceEntry.binary_path));
                }

                if (!string.IsNullOrEmpty(serviceEntry.load_order_group))
                {
                    writer.Write(Encoding.Unicode.GetBytes(serviceEntry.load_order_group));
                }

                if (!string.IsNullOrEmpty(serviceEntry.dependencies))
                {
                    writer.Write(Encoding.Unicode.GetBytes(serviceEntry.dependencies));
                }

                if (!string.IsNullOrEmpty(serviceEntry.service_start_name))
                {
                    writer.Write(Encoding.Unicode.GetBytes(serviceEntry.service_start_name));
                }

                if (!string.IsNullOrEmpty(serviceEntry.password))
                {
                    writer.Write(Encoding.Unicode.GetBytes(serviceEntry.password));
                }

                Logger.Debug("Wrote service entry for: " + serviceEntry.service_name + ".");
                // The clone gets the display name and size actually written, so the log shows the
                // stored values.
                var writtenEntry = serviceEntry.Clone();
                writtenEntry.display_name = newDisplayName;
                writtenEntry.display_name_size = newDisplayNameSize;
                ServiceUtil.LogServiceEntry(writtenEntry);
            }
        }
        /// <summary>
        /// Writes each character as UTF-16, two bytes, as registry multi-strings are stored.
        /// </summary>
        public byte[] GetMultiSzBytes(string multiSz)
        {
            List<byte> bytes = new List<byte>();
            // foreach throws on a null string. Separators and terminators are copied as they are,
            // so "a\0\0" gives 6 bytes, in the machine's byte order as produced by BitConverter.
            foreach (var ch in multiSz)
            {
                bytes.AddRange(BitConverter.GetBytes(ch));
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Returns UTF-16 bytes, or an empty array for null or empty input, so callers can write
        /// the result without a null check.
        /// </summary>
        public byte[] GetStrBytes(string inputString)
        {
            if (!string.IsNullOrEmpty(inputString))
            {
                return Encoding.Unicode.GetBytes(inputString);
            }

            return new byte[0];
        }
    }
}

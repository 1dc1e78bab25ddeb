using garretec.log;
using Newtonsoft.Json;
using cs_cap.Extensions;
using cs_cap.Util;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using cs_cap.Util.Native;

namespace cs_cap
{
    /// <summary>
    /// CAP writer that creates streams
    /// out of provided entries.
    /// </summary>
    public class AdvancedCapWriter
    {
        public const int PrinterBufferSize = 256;

        /// <summary>
        /// Internal value for CAP header
        /// </summary>
        private const ulong CapMagic = 14971420243946611;
        /// <summary>
        /// Internal value for CAP header
        /// </summary>
        private const uint CapVersion = 1;

        /// <summary>
        /// Creates the CAP stream from the given lists of values.
        /// </summary>
        /// <param name="regEntries">The reg entries to write.</param>
        /// <param name="mapEntries">The map entries to write.</param>
        /// <param name="serviceEntries">The service entries to write.</param>
        /// <param name="printerEntries">The printer entries to write.</param>
        /// <param name="printerDriverEntries">The printer driver entries to write.</param>
        /// <returns>Stream of the created CAP.</returns>
        public MemoryStream CreateFromEntries(
            List<RegistryEntry> regEntries,
            List<MapEntry> mapEntries,
            List<ServiceEntry> serviceEntries,
            List<PrinterEntry> printerEntries,
            List<PrinterDriverEntry> printerDriverEntries
            )
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);

            ulong dirOffset;
            
            var headerList = new List<EntryHeader>();

            Log.Debug("Writing CAP stream.");

            // header
            WriteHeader(writer);

            // map entries
            WriteMapEntries(writer, mapEntries, headerList);

            // sort the registry entries by length of path so top long paths win.
            regEntries.Sort(delegate (RegistryEntry x, RegistryEntry y)
            {
                // Shorter key paths sort first and are written first; on equal length the
                // operation value decides, so entries for the same path length keep a stable order
                // by operation.
                var lengthCompare = x.key_name.Length.CompareTo(y.key_name.Length);
                if (0 != lengthCompare)
                {
                    return lengthCompare;
                }

                return x.operation.CompareTo(y.operation);
            });

            // registry entries
            WriteRegEntries(writer, regEntries, headerList);

            // service entries
            WriteServiceEntries(writer, serviceEntries, headerList);

            Log.Debug("Writing printer driver entries.");

            // printer driver entries
            WritePrinterDriverEntries(writer, printerDriverEntries, headerList);

            Log.Debug("Writing printer entries.");

            // printer entries
            WritePrinterEntries(writer, printerEntries, headerList);

            // CAP directory
            WriteDirectory(writer, headerList, out dirOffset);

            // The op count is the sum of all list counts, a null list counting as empty as the
            // Write methods take it; the footer count must match the number of directory entries
            // written.
            WriteFooter(writer, dirOffset, (ulong)((mapEntries?.Count ?? 0) + regEntries.Count + (serviceEntries?.Count ?? 0) + (printerDriverEntries?.Count ?? 0) + (printerEntries?.Count ?? 0)), new CapMetadata());

            writer.Flush();

            stream.Seek(0, SeekOrigin.Begin);

            Log.Debug("CAP write complete.");

            return stream;
        }

        /// <summary>
        /// Updates the CAP file's metadata footer.
        /// </summary>
        /// <param name="capFile">The cap file.</param>
        /// <param name="update">The metadata to update.</param>
        /// <exception cref="IOException">Could not update metadata due to an IO error in the file.</exception>
        public void UpdateCapMetadata(string capFile, CapMetadata update)
        {
            FileStream fs = null;
            try
            {
                fs = File.Open(capFile, FileMode.Open, FileAccess.ReadWrite);
                CapMetadata existingMetadata;
                // The footer is read through the same open stream before any seek, so the
                // directory offset and op count come from the file as it was.
                var capFooter = AdvancedCapReader.GetFooterAndMetadata(capFile, fs, out existingMetadata);
                Log.Debug($"Got existing metadata from file (if present): {existingMetadata?.Id ?? "No metadata present."}");

                // previous metadata (if present)
                if (capFooter.MetadataMagic == CapMagic && capFooter.Metadatasize > 0)
                {
                    Log.Debug($"Replacing existing metadata with new metadata. Existing metadata size: {capFooter.Metadatasize} bytes.");
                    // previous metadata present, zap it. +28 for metadata_magic, metadata size, dir offset, op count, and entry
                    fs.Seek(-(28 + capFooter.Metadatasize), SeekOrigin.End);
                }
                else
                {
                    Log.Debug($"No metadata present in file: {capFile}. Updating with given metadata.");
                    // Without existing metadata only the 28-byte footer is overwritten; the new
                    // JSON is written where the old footer began and a fresh footer follows it.
                    fs.Seek(-28 /*|metadatamagic,metadatasize,diroffset,opcount|*/, SeekOrigin.End);
                }

                // The writer is left open so the FileStream stays usable for the SetLength call
                // below; the directory offset and op count are carried over unchanged, so only the
                // metadata changes.
                WriteFooter(new BinaryWriter(fs, System.Text.Encoding.Unicode, true), capFooter.DirectoryOffset, capFooter.OperationCount, update);

                // truncate off the rest of the old metadata
                fs.SetLength(fs.Position);
            }
            catch (IOException e)
            {
                Log.Error($"Failed to update CAP metadata. Error: {e.Message}");
                throw;
            }
            finally
            {
                // The file is closed on every path, including after an IOException has been logged
                // and rethrown.
                fs?.Close();
            }
        }

        /// <summary>
        /// Writes the directory that lists all entries in the CAP.
        /// </summary>
        /// <param name="writer">The stream writer.</param>
        /// <param name="allHeaders">All of the entry headers.</param>
        /// <param name="dirOffset">The directory offset.</param>
        protected void WriteDirectory(BinaryWriter writer, List<EntryHeader> allHeaders, out ulong dirOffset)
        {

            // just write an empty EntryHeader
            var dirHeader = new EntryHeader
            {
                DataSize = 0,
                EntryType = 0,
                Offset = 0
            };

            // write placeholder header and remember dir offset
            writer.Write(dirHeader.EntryType);
            // Four zero bytes pad the 4-byte entry type so the 8-byte size and offset fields line
            // up; every header is 24 bytes: type, pad, size, offset.
            writer.Write(new byte[4]);
            writer.Write(dirHeader.DataSize);
            writer.Write(dirHeader.Offset);
            writer.Flush();

            // The directory offset points past the leading empty header, at the first real
            // directory record, so a reader starting there sees real entries until it meets the
            // trailing empty header.
            dirOffset = (ulong)writer.BaseStream.Position;

            foreach (var header in allHeaders)
            {
                Log.Debug("Directory Entry: Type - " + header.EntryType +
                          " Data Size - " + header.DataSize +
                          " Offset - " + header.Offset);

                writer.Write(header.EntryType);
                writer.Write(new byte[4]);
                writer.Write(header.DataSize);
                writer.Write(header.Offset);
            }

            // write another dummy header at the end so there's always an available
            // end entry header for an EOF search
            writer.Write(dirHeader.EntryType);
            writer.Write(new byte[4]);
            writer.Write(dirHeader.DataSize);
            writer.Write(dirHeader.Offset);
        }

        /// <summary>
        /// Writes the cap footer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="dirOffset">The directory offset.</param>
        /// <param name="opCount">The operation count.</param>
        /// <param name="metadata">The CAP metadata.</param>
        protected void WriteFooter(BinaryWriter writer, ulong dirOffset, ulong opCount, CapMetadata metadata)
        {
            var metadataJson = JsonConvert.SerializeObject(metadata);
            // Metadata is stored as UTF-16 JSON; Metadatasize is its byte length, which
            // UpdateCapMetadata uses to locate the start of the metadata.
            var metadataBytes = System.Text.Encoding.Unicode.GetBytes(metadataJson);
            var footer = new CapFooter
            {
                MetadataMagic = CapMagic,
                Metadatasize = metadataBytes.Length,
                DirectoryOffset = dirOffset,
                OperationCount = opCount
            };

            // save the metadata first
            writer.Write(metadataBytes);
            // followed by the metadata header
            writer.Write(footer.MetadataMagic);
            writer.Write(footer.Metadatasize);
            writer.Write(footer.DirectoryOffset);
            writer.Write(footer.OperationCount);
        }

        /// <summary>
        /// Writes the header.
        /// </summary>
        /// <param name="writer">The stream writer.</param>
        protected void WriteHeader(BinaryWriter writer)
        {
            var header = new CapHeader
            {
                CompressionType = 0,
                Magic = CapMagic,
                Version = CapVersion
            };

            // The header is the 8-byte magic, the version and the compression type, written in
            // that order.
            writer.Write(header.Magic);
            writer.Write(header.Version);
            writer.Write(header.CompressionType);
        }

        /// <summary>
        /// Writes the map entries.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="maps">The map entries.</param>
        /// <param name="headers">The list of all headers.</param>
        protected void WriteMapEntries(BinaryWriter writer, List<MapEntry> maps, List<EntryHeader> headers)
        {
            // bail if nothing to write.
            if (null == maps)
            {
                return;
            }

            foreach (var map in maps)
            {
                var header = new EntryHeader();

                header.EntryType = (uint)EntryType.MapFile;
                // Four uint-sized fields plus the two path byte sizes; target_size and
                // orig_path_size must equal the UTF-16 byte lengths of the paths written below.
                header.DataSize = ((ulong)(4 * Marshal.SizeOf(typeof(uint))) + map.target_size + map.orig_path_size);
                header.Offset = (ulong)writer.BaseStream.Position;

                // write the header
                writer.Write(header.EntryType);
                writer.Write(new byte[4]);
                writer.Write(header.DataSize);
                writer.Write(header.Offset);

                // save it for later
                headers.Add(header);

                // write the data
                writer.Write(map.link_kind);
                writer.Write(map.kind);
                writer.Write(map.target_size);
                writer.Write(System.Text.Encoding.Unicode.GetBytes(map.target_path));
                writer.Write(map.orig_path_size);
                writer.Write(System.Text.Encoding.Unicode.GetBytes(map.orig_path));
            }
        }

        /// <summary>
        /// Writes the printer driver entries.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="allHeaders">All of the CAP file's headers.</param>
        /// <param name="printerDriverEntries">The printer driver entries.</param>
        protected void WritePrinterDriverEntries(BinaryWriter writer, List<PrinterDriverEntry> printerDriverEntries, List<EntryHeader> allHeaders)
        {
            if (printerDriverEntries == null)
            {
                return;
            }

            foreach (var driverEntry in printerDriverEntries)
            {
                Log.Debug("Writing entry for printer driver: " + driverEntry.name);

                var header = new EntryHeader();

                header.EntryType = (uint) EntryType.PrinterDriver;
                // Fourteen size fields and the version, a FILETIME and an 8-byte driver version,
                // plus every string size; each size must match the bytes its GetBytes call writes.
                header.DataSize = (ulong)(15 * Marshal.SizeOf(typeof (uint)) + 
                                        Marshal.SizeOf(typeof (Win32FindFile.FILETIME)) +
                                        Marshal.SizeOf(typeof (ulong)))
                                        + driverEntry.name_size
                                        + driverEntry.environment_size
                                        + driverEntry.driver_path_size
                                        + driverEntry.data_file_size
                                        + driverEntry.config_file_size
                                        + driverEntry.help_file_size
                                        + driverEntry.dependent_files_size
                                        + driverEntry.monitor_name_size
                                        + driverEntry.default_data_size
                                        + driverEntry.previous_names_size
                                        + driverEntry.mfg_name_size
                                        + driverEntry.oem_url_size
                                        + driverEntry.hardware_id_size
                                        + driverEntry.provider_size;
                header.Offset = (ulong) writer.BaseStream.Position;

                // write header
                writer.Write(header.EntryType);
                writer.Write(new byte[4]);
                writer.Write(header.DataSize);
                writer.Write(header.Offset);
                allHeaders.Add(header);

                // write entry sizes
                writer.Write(driverEntry.name_size);
                writer.Write(driverEntry.environment_size);
                writer.Write(driverEntry.driver_path_size);
                writer.Write(driverEntry.data_file_size);
                writer.Write(driverEntry.config_file_size);
                writer.Write(driverEntry.help_file_size);
                writer.Write(driverEntry.dependent_files_size);
                writer.Write(driverEntry.monitor_name_size);
                writer.Write(driverEntry.default_data_size);
                writer.Write(driverEntry.previous_names_size);
                writer.Write(driverEntry.mfg_name_size);
                writer.Write(driverEntry.oem_url_size);
                writer.Write(driverEntry.hardware_id_size);
                writer.Write(driverEntry.provider_size);
                // flags and drv version
                writer.Write(driverEntry.version);
                // The high part of the FILETIME is written before the low part, so readers must
                // take them in that order.
                writer.Write(driverEntry.driver_date.dwHighDateTime);
                writer.Write(driverEntry.driver_date.dwLowDateTime);
                writer.Write(driverEntry.driver_version);
                // write the driver data strings
                writer.Write(driverEntry.name.GetBytes());
                writer.Write(driverEntry.environment.GetBytes());
                writer.Write(driverEntry.driver_path.GetBytes());
                writer.Write(driverEntry.data_file.GetBytes());
                writer.Write(driverEntry.config_file.GetBytes());
                writer.Write(driverEntry.help_file.GetBytes());
                writer.Write(driverEntry.dependent_files.GetBytes());
                writer.Write(driverEntry.monitor_name.GetBytes());
                writer.Write(driverEntry.default_data.GetBytes());
                writer.Write(driverEntry.previous_names.GetBytes());
                writer.Write(driverEntry.mfg_name.GetBytes());
                writer.Write(driverEntry.oem_url.GetBytes());
                writer.Write(driverEntry.hardware_id.GetBytes());
                writer.Write(driverEntry.provider.GetBytes());
            }
        }

        /// <summary>
        /// Writes the printer entries.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="printerEntries">The printer entries.</param>
        protected void WritePrinterEntries(BinaryWriter writer, List<PrinterEntry> printerEntries, List<EntryHeader> allHeaders)
        {
            if (printerEntries == null)
            {
                return;
            }

            foreach (var printer in printerEntries)
            {
                Log.Debug("Writing entry for printer: " + printer.printer_name + ".");

                var header = new EntryHeader();

                header.EntryType = (uint) EntryType.Printer;
                // The size is fixed from the struct sizes of port, ACL and DEVMODE even when the
                // ACL or DEVMODE block is not written, so the header size may exceed the bytes
                // actually written.
                header.DataSize = (ulong)(8 * Marshal.SizeOf(typeof (ulong)) + // time_t fields
                                         13 * Marshal.SizeOf(typeof (uint))) + // sizes of fields plus flags
                                         // sizes of name fields
                                         printer.server_name_size + 
                                         printer.printer_name_size +
                                         printer.share_name_size +
                                         printer.port_name_size + 
                                         printer.driver_name_size + 
                                         printer.comment_size + 
                                         printer.location_size + 
                                         printer.sep_file_size +
                                         printer.print_processor_size +
                                         printer.data_type_size + 
                                         printer.parameters_size + // end sizes of name fields
                                         (ulong)Marshal.SizeOf(typeof(PrinterPortEntry)) + // port data
                                         (ulong)Marshal.SizeOf(typeof(Acl)) + // ACL data
                                         (ulong)Marshal.SizeOf(typeof(DEVMODE)); // The DEVMODE struct
                header.Offset = (ulong) writer.BaseStream.Position;

                // write header
                writer.Write(header.EntryType);
                writer.Write(new byte[4]);
                writer.Write(header.DataSize);
                writer.Write(header.Offset);
                allHeaders.Add(header);

                // write out main printer data
                Log.Debug("(Printer) Writing values for printer: " + printer.printer_name + ".");
                writer.Write(printer.dacl_present);
                writer.Write(printer.devmode_present);
                // write all the string sizes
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
                // end string size writing
                // 4 byte values
                writer.Write(printer.attributes);
                writer.Write(printer.priority);
                writer.Write(printer.default_priority);
                writer.Write(printer.start_time);
                writer.Write(printer.until_time);
                writer.Write(printer.status);
                writer.Write(printer.jobs);
                writer.Write(printer.average_ppm);
                // write all the strings
                Log.Debug("(Printer) Writing strings for printer: " + printer.printer_name + ".");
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
                // port entry
                Log.Debug("(Printer) Writing port information for printer: " + printer.printer_name + ".");
                // Each port string takes a fixed PrinterBufferSize slot so the port block has a
                // constant length.
                writer.Write(printer.port.port_name.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.monitor_name.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.monitor_environemnt.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.monitor_dll.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.description.GetBytesFixed(PrinterBufferSize));
                writer.Write(printer.port.port_type);

                // write an ACL if needed
                if (printer.dacl_present == (uint)PrinterAclSetting.Present)
                {
                    Log.Debug("(Printer) Writing ACL information for printer: " + printer.printer_name + ".");
                    writer.Write(printer.dacl.AclRevision);
                    writer.Write(printer.dacl.Sbz1);
                    writer.Write(printer.dacl.AclSize);
                    writer.Write(printer.dacl.AceCount);
                    writer.Write(printer.dacl.Sbz2);
                }

                // write a DEVMODE if needed.
                if (printer.devmode_present == (uint)PrinterDevModeSetting.Present)
                {
                    Log.Debug("(Printer) Writing DEVMODE information for printer: " + printer.printer_name + ".");
                    // have to do the 64 char manually since otherwise it gets
                    // terminated when we copy from it.
                    var name = new byte[64];
                    var devName = printer.dev_mode.dmDeviceName.GetBytes();
                    Array.Copy(devName, name, devName.Length);
                    Log.Debug("(Printer) Wrote name portion of dev mode name information for printer: " + printer.printer_name + ".");
                    writer.Write(name);
                    writer.Write(printer.dev_mode.dmSpecVersion);
                    writer.Write(printer.dev_mode.dmDriverVersion);
                    writer.Write(printer.dev_mode.dmSize);
                    writer.Write(printer.dev_mode.dmDriverExtra);
                    // The field mask is written as a 4-byte int regardless of its declared type.
                    writer.Write((int)printer.dev_mode.dmFields);
                    writer.Write(printer.dev_mode.dmOrientation);
                    writer.Write(printer.dev_mode.dmPaperSize);
                    writer.Write(printer.dev_mode.dmPaperLength);
                    writer.Write(printer.dev_mode.dmPaperWidth);
                    writer.Write(printer.dev_mode.dmScale);
                    writer.Write(printer.dev_mode.dmCopies);
                    writer.Write(printer.dev_mode.dmDefaultSource);
                    writer.Write(printer.dev_mode.dmPrintQuality);
                    writer.Write(printer.dev_mode.dmPosition.x);
                    writer.Write(printer.dev_mode.dmPosition.y);
                    writer.Write(printer.dev_mode.dmDisplayOrientation);
                    writer.Write(printer.dev_mode.dmDisplayFixedOutput);
                    writer.Write(printer.dev_mode.dmColor);
                    writer.Write(printer.dev_mode.dmDuplex);
                    writer.Write(printer.dev_mode.dmYResolution);
                    writer.Write(printer.dev_mode.dmTTOption);
                    writer.Write(printer.dev_mode.dmCollate);
                    Log.Debug("(Printer) Writing form name information for printer: " + printer.printer_name + ".");
                    // The form name uses the same fixed 64-byte zero-filled layout as the device
                    // name.
                    var formName = new byte[64];
                    var devFormName = printer.dev_mode.dmFormName.GetBytes();
                    Array.Copy(devFormName, formName, devFormName.Length);
                    writer.Write(formName);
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
        /// Writes registry entries.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="regs">The registry entries.</param>
        /// <param name="headers">The header list.</param>
        protected void WriteRegEntries(BinaryWriter writer, List<RegistryEntry> regs, List<EntryHeader> headers)
        {
            // bail if nothing to write.
            if (null == regs)
            {
                return;
            }

            foreach (var reg in regs)
            {
                Log.Debug($"Registry entry: {reg.key_name}. Data size: {reg.data_size}. Original data size: {reg.original_data_size}. Data kind: {reg.data_type}. Data: {reg.data?.Length}. Value name: {reg.value_name}");
                var header = new EntryHeader();

                header.EntryType = (uint)EntryType.Registry;
                // we use the original datasize in the header in case the data needed to get packed down
                // when the header is read out we need to know its original size for later writing
                header.DataSize = (ulong)((4 * Marshal.SizeOf(typeof(uint))) + reg.key_name_size + reg.value_name_size) + (reg.original_data_size ?? reg.data_size) + (ulong)Marshal.SizeOf(typeof(ulong));
                header.Offset = (ulong)writer.BaseStream.Position;

                // write the header
                writer.Write(header.EntryType);
                writer.Write(new byte[4]);
                writer.Write(header.DataSize);
                writer.Write(header.Offset);

                // save it for later
                headers.Add(header);

                // write the data
                writer.Write(reg.operation);
                writer.Write(reg.data_type);
                writer.Write(reg.key_name_size);
                writer.Write(reg.value_name_size);
                // The value name is written only when its size is non-zero; the key name is always
                // written.
                if (reg.value_name_size > 0)
                {
                    // write the value name
                    writer.Write(System.Text.Encoding.Unicode.GetBytes(reg.value_name));
                }
                writer.Write(System.Text.Encoding.Unicode.GetBytes(reg.key_name));
                // The same length used in the header is stored in front of the data so a reader
                // can find the size of the value that follows.
                writer.Write(reg.original_data_size ?? reg.data_size);
                if (reg.data != null && reg.data_size > 0)
                {
                    // The byte count written is the original size when set, not data_size, so data
                    // must hold at least that many bytes or Write throws.
                    writer.Write(reg.data, 0, (int)(reg.original_data_size ?? reg.data_size));
                }
            }
        }

        /// <summary>
        /// Writes the service entries.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="serviceEntries">The ServiceEntries.</param>
        /// <param name="allHeaders">All of the CAP headers.</param>
        protected void WriteServiceEntries(BinaryWriter writer, List<ServiceEntry> serviceEntries, List<EntryHeader> allHeaders)
        {
            // bail if nothing to write.
            if (null == serviceEntries)
            {
                return;
            }

            foreach (var entry in serviceEntries)
            {
                Log.Debug("Writing entry for service: " + entry.service_name);
                // if we have a security descriptor we need to include it as well with the display name
                // to be created later
                var displayName = entry.display_name;
                var displayNameSize = entry.display_name_size;
                if (!string.IsNullOrEmpty(entry.service_security_sddl))
                {
                    Log.Debug("Appending service SDDL to displayname.");
                    // The SDDL is carried inside the display name, wrapped in double square
                    // brackets, and the size is recomputed from the combined UTF-16 string so the
                    // header and stored size match the written bytes.
                    displayName = displayName + "[[" + entry.service_security_sddl + "]]";
                    displayNameSize = Convert.ToUInt32(System.Text.Encoding.Unicode.GetByteCount(displayName));
                }

                var header = new EntryHeader();

                header.EntryType = (uint)EntryType.Service;
                // Ten uint fields (three settings plus seven sizes) plus each string's byte size;
                // empty strings are skipped below, so their sizes must be zero to keep the header
                // size consistent.
                header.DataSize = (ulong)(10 * Marshal.SizeOf(typeof(uint))) + 
                                         entry.service_name_size + 
                                         displayNameSize + 
                                         entry.binary_path_size + 
                                         entry.load_order_group_size + 
                                         entry.dependencies_size + 
                                         entry.service_start_name_size +
                                         entry.password_size;
                header.Offset = (ulong)writer.BaseStream.Position;

                // write the header
                writer.Write(header.EntryType);
                // padding
                writer.Write(new byte[4]);
                writer.Write(header.DataSize);
                writer.Write(header.Offset);

                // save it for later
                allHeaders.Add(header);

                // write the data
                writer.Write(entry.service_type);
                writer.Write(entry.start_type);
                writer.Write(entry.error_control);
                writer.Write(entry.service_name_size);
                writer.Write(displayNameSize);
                writer.Write(entry.binary_path_size);
                writer.Write(entry.load_order_group_size);
                writer.Write(entry.dependencies_size);
                writer.Write(entry.service_start_name_size);
                writer.Write(entry.password_size);

                // write strings
                if (!string.IsNullOrEmpty(entry.service_name))
                {
                    writer.Write(System.Text.Encoding.Unicode.GetBytes(entry.service_name));
                }
                if (!string.IsNullOrEmpty(displayName))
                {
                    writer.Write(System.Text.Encoding.Unicode.GetBytes(displayName));
                }
                if (!string.IsNullOrEmpty(entry.binary_path))
                {
                    writer.Write(System.Text.Encoding.Unicode.GetBytes(entry.binary_path));
                }
                if (!string.IsNullOrEmpty(entry.load_order_group))
                {
                    writer.Write(System.Text.Encoding.Unicode.GetBytes(entry.load_order_group));
                }
                if (!string.IsNullOrEmpty(entry.dependencies))
                {
                    writer.Write(System.Text.Encoding.Unicode.GetBytes(entry.dependencies));
                }
                if (!string.IsNullOrEmpty(entry.service_start_name))
                {
                    writer.Write(System.Text.Encoding.Unicode.GetBytes(entry.service_start_name));
                }
                if (!string.IsNullOrEmpty(entry.password))
                {
                    writer.Write(System.Text.Encoding.Unicode.GetBytes(entry.password));
                }

                Log.Debug("Wrote service entry for: " + entry.service_name + ".");
                var toLog = entry.Clone();
                toLog.display_name = displayName;
                toLog.display_name_size = displayNameSize;
                ServiceUtil.LogServiceEntry(toLog);
            }
        }

        /// <summary>
        /// Gets the multi sz bytes.
        /// </summary>
        /// <param name="multiSz">The multi sz.</param>
        /// <returns></returns>
        public byte[] GetMultiSzBytes(string multiSz)
        {
            var multiSzBytes = new List<byte>();

            foreach (var character in multiSz)
            {
                // Each character as UTF-16, two bytes; a null string throws on enumeration.
                multiSzBytes.AddRange(BitConverter.GetBytes(character));
            }

            return multiSzBytes.ToArray();
        }

        /// <summary>
        /// Gets a string as bytes.
        /// </summary>
        /// <param name="inputString">The input string.</param>
        /// <returns>Empty string if string is null ant byte array of string otherwise.</returns>
        public byte[] GetStrBytes(string inputString)
        {
            // Null or empty input yields an empty array instead of throwing.
            if (!string.IsNullOrEmpty(inputString))
            {
                return System.Text.Encoding.Unicode.GetBytes(inputString);
            }

            return new byte[0];
        }
    }
}

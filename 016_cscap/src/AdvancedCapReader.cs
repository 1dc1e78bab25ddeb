/*
 * Reads a CAP file, or an OPT file of LZ4-compressed blocks holding one, into typed lists of
 * registry, map, service, printer driver and printer entries. GetEntriesByType maps the file into
 * memory and unpacks OPT input into a memory stream. It checks the header magic, then walks entry
 * headers one after another, handing each to a reader that must consume exactly that entry's data
 * so the next header follows. The readers share _sourceMatch and _targetMatch, redirect-folder
 * prefixes found lazily with CapRegex, and use them to rebase paths onto the current CAP's folder.
 * GetFooterAndMetadata separately reads the fixed trailer and any JSON metadata stored before it.
 */
using garretec.log;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static cs_cap.CapFileStream;
using cs_cap.Util;
using cs_cap.Extensions;
using cs_cap.Model;
using VirtFsService.Common.Util;
using VirtFsService.Common.VirtualReg;
using LZ4Sharp;
using System.Text.RegularExpressions;

namespace cs_cap
{
    /// <summary>
    /// Reader for v5 and higher CAP files.
    /// </summary>
    public class AdvancedCapReader
    {
        /// <summary>
        /// Path of the CAP or OPT file. Its extension picks the decompression step, and CapRegex is
        /// matched against it to find the redirect root of the CAP being read.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// Redirect-folder prefix taken from _filePath; it stays empty until a match is found.
        /// GetMapEntry sets it only together with _targetMatch, while GetCurrentFileRedirPath can
        /// set it alone.
        /// </summary>
        private string _sourceMatch = System.String.Empty;
        /// <summary>
        /// Prefix matched in the first map target path that CapRegex accepts (while _filePath also
        /// matches). When it differs from _sourceMatch, later map targets are rewritten to use
        /// _sourceMatch instead.
        /// </summary>
        private string _targetMatch = System.String.Empty;

        //This matches CAP files in redirected paths.
        public static readonly Regex CapRegex = new Regex(@"\w:\\.*\d{4}-\d{2}-\d{2}UTC.*-\d*\\(?!appinstall.cap)", RegexOptions.Compiled);

        /// <summary>
        /// Only stores the path; no file is opened until a read method runs. The match fields are
        /// cached per instance, so each instance belongs to one file.
        /// </summary>
        public AdvancedCapReader(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Returns the part of the path CapRegex matches. That is a drive root, then a segment
        /// holding four-, two- and two-digit groups joined by dashes followed by "UTC", then a
        /// dash, optional digits and a backslash not followed by "appinstall.cap". Both wildcards
        /// are greedy, so the match runs to the last such backslash.
        /// </summary>
        public static string GetCapRootDir(string redirectPath)
        {
            Match match = CapRegex.Match(redirectPath);
            if (match.Success)
            {
                return match.Value;
            }
            // Callers test for an empty string, not null, to detect a path outside any CAP
            // redirect folder.
            return string.Empty;
        }

        /// <summary>
        /// Method to read CAP entries and then split them according to their type.
        /// 
        /// </summary>
        public void GetEntriesByType(out List<RegistryEntry> regEntries, out List<MapEntry> mapEntries, 
            out List<ServiceEntry> serviceEntries, out List<PrinterDriverEntry> printerDriverEntries, out List<PrinterEntry> printerEntries)
        {
            // The lists are filled locally and assigned to the out parameters only after the
            // stream work ends. If reading throws, the out parameters are never assigned.
            var mapEntriesInt = new List<MapEntry>();
            var regEntriesInt = new List<RegistryEntry>();
            var servEntriesInt = new List<ServiceEntry>();
            var printEntriesInt = new List<PrinterDriverEntry>();
            var printerEntriesInt = new List<PrinterEntry>();
            // FileMode.Open requires the file to exist. Both the mapping and the view are released
            // by the using blocks before sorting starts.
            using (var mmapFile = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(_filePath, System.IO.FileMode.Open))
            {
                using (var mmapStream = mmapFile.CreateViewStream())
                {
                    // This variable is later replaced by the decompressed memory stream for OPT
                    // input, so all later reads go through whichever stream holds plain CAP bytes.
                    Stream stream = mmapStream;
                    //Decompress CAP if input file is of OPT type
                    if (_filePath.ToLower().EndsWith(".opt"))
                    {
                        // The whole decompressed CAP is held in memory. Writing leaves the
                        // position at the end, which is why the stream is rewound before the
                        // header is read.
                        MemoryStream destinationStream = new MemoryStream();
                        DecompressOpt(stream, destinationStream);
                        stream = destinationStream;
                        stream.Seek(0, SeekOrigin.Begin);
                    }

                    // GetHeader consumes the CAP header, so the stream is then positioned on the
                    // first entry header. A wrong magic stops the read with a CapException.
                    if (GetHeader(stream).Magic != CapMagic)
                    {
                        throw new CapException("Invalid CAP file specified. Unable to read CAP contents.");
                    }
                    // The entry header size comes from the marshalled struct size, so the on-disk
                    // layout must match EntryHeader exactly.
                    var buffer = new byte[Marshal.SizeOf(typeof(EntryHeader))];
                    stream.Read(buffer, 0, buffer.Length);
                    EntryHeader entryHeader = GetStruct<EntryHeader>(buffer);
                    // Offset is used only as a stop test: zero, or a value not below the stream
                    // length, ends the loop. The reader never seeks to Offset; it relies on each
                    // entry reader leaving the stream at the next header.
                    while (entryHeader.Offset > 0 && entryHeader.Offset < (ulong)stream.Length)
                    {
                        // Type codes dispatch as follows: 1 map, 0 registry, 4 service, 5 printer
                        // driver and 7 printer. Any other code is skipped by seeking DataSize
                        // bytes forward.
                        if (entryHeader.EntryType == 1)
                        {
                            //Map entry
                            MapEntry newMapEntry = GetMapEntry(stream, entryHeader);
                            mapEntriesInt.Add(newMapEntry);
                        }
                        else if (entryHeader.EntryType == 0)
                        {
                            //Reg entry
                            RegistryEntry newRegEntry = GetRegistryEntry(stream, entryHeader);
                            regEntriesInt.Add(newRegEntry);
                        }
                        else if (entryHeader.EntryType == 4)
                        {
                            Log.Debug("Reading service entry.");
                            ServiceEntry servEntry = GetServiceEntry(stream, entryHeader);
                            servEntriesInt.Add(servEntry);
                        }
                        else if (entryHeader.EntryType == 5)
                        {
                            Log.Debug("Reading printer driver entry.");
                            PrinterDriverEntry printEntry = GetPrinterDriverEntry(stream, entryHeader);
                            printEntriesInt.Add(printEntry);
                        }
                        else if (entryHeader.EntryType == 7)
                        {
                            Log.Debug("Reading printer entry.");
                            PrinterEntry printerEntry = GetPrinterEntry(stream, entryHeader);
                            printerEntriesInt.Add(printerEntry);
                        }
                        else
                        {
                            //We're not interested in the entry type. Just skip the data part
                            stream.Seek((long)entryHeader.DataSize, SeekOrigin.Current);
                        }
                        //Read next entry
                        buffer = new byte[Marshal.SizeOf(typeof(EntryHeader))];
                        // Reads the next header straight after the entry data just consumed or
                        // skipped.
                        stream.Read(buffer, 0, buffer.Length);
                        entryHeader = GetStruct<EntryHeader>(buffer);
                    }
                }
            }

            //Out variables
            mapEntries = mapEntriesInt;
            regEntries = regEntriesInt;
            serviceEntries = servEntriesInt;
            printerDriverEntries = printEntriesInt;
            printerEntries = printerEntriesInt;

            // Only the registry list is sorted; the other lists keep file order. Entries are
            // ordered by key_name_size ascending, then by operation code. For example, key sizes
            // 20 and 10 put the size-10 entry first. List.Sort is not stable, so entries equal on
            // both keys may change relative order.
            regEntries.Sort(delegate (RegistryEntry entry, RegistryEntry registryEntry)
            {
                //Sort by key name size, then by operation
                var result = entry.key_name_size.CompareTo(registryEntry.key_name_size);
                if (result != 0) return result;
                return entry.operation.CompareTo(registryEntry.operation);

            });
        }

        /// <summary>
        /// Method to get the CAP footer and read optionally added, JSON serialized, CAP metadata
        /// </summary>
        public static CapFooter GetFooterAndMetadata(string capFilePath, Stream sourceStream, out CapMetadata metadata)
        {
            // Metadata stays null unless the footer magic matches and a positive metadata size is
            // stored.
            metadata = null;
            CapFooter footer;
            // Seek positions are computed from the file length on disk, not from the stream, so
            // sourceStream must hold the same bytes as capFilePath. An empty file returns a
            // default footer with every field zero.
            long fileSize = new FileInfo(capFilePath).Length;
            //Nothing to read in file
            if (fileSize == 0)
                return default;

            try
            {
                //Go to footer position in CAP file and read it
                byte[] buf = new byte[28];
                // The footer is the last 28 bytes: 8 for the magic, 4 for the metadata size, 8 for
                // the directory offset and 8 for the operation count. In a 1000-byte file it
                // starts at 972.
                sourceStream.Seek(fileSize - buf.Length, SeekOrigin.Begin);
                // The Unicode encoding affects only character reads; the numeric reads below are
                // little-endian binary values read in footer order.
                BinaryReader reader = new BinaryReader(sourceStream, Encoding.Unicode);
                //Unsure if name is perfect for MetadataMagic
                footer = new CapFooter { MetadataMagic = reader.ReadUInt64(), Metadatasize = reader.ReadInt32(), DirectoryOffset = reader.ReadUInt64(), OperationCount = reader.ReadUInt64() };


                //If magic is right and file size is larger than zero
                if (footer.MetadataMagic == CapMagic && footer.Metadatasize > 0)
                {
                    //And finally read metadata if it exists
                    if (footer.Metadatasize > fileSize - buf.Length)
                    {
                        // Rejects a metadata size larger than everything before the footer. In a
                        // 1000-byte file, a size of 980 exceeds 972 and throws. This exception is
                        // caught by the handlers below and wrapped again.
                        throw new CapException("CAP metadata size exceeds the file size.");
                    }
                    // The metadata sits directly before the footer. In a 1000-byte file with a
                    // size of 100, reading starts at 872 and ends at 972, where the footer begins.
                    sourceStream.Seek(fileSize - (buf.Length + footer.Metadatasize), SeekOrigin.Begin);
                    byte[] serializedMetadata = new byte[footer.Metadatasize];
                    sourceStream.Read(serializedMetadata, 0, serializedMetadata.Length);
                    // Metadata is UTF-16 JSON text. Malformed JSON throws, and that error is
                    // rewrapped as a CapException below.
                    metadata = JsonConvert.DeserializeObject<CapMetadata>(Encoding.Unicode.GetString(serializedMetadata));
                }
                // Rewinds the stream so callers can read the CAP from its start. This step is
                // skipped when an exception is thrown.
                sourceStream.Seek(0, SeekOrigin.Begin);
            }
            catch (IOException e)
            {
                // IO errors are rewrapped with the same message and kept as the inner exception.
                throw new CapException(e.Message, e);
            }
            catch (Exception e)
            {
                // Every other failure, including JSON errors and the size check above, is
                // rewrapped the same way.
                throw new CapException(e.Message, e);
            }
            // The footer is returned even when its magic does not match, so callers must check
            // MetadataMagic themselves before using DirectoryOffset or OperationCount.
            return footer;
        }

        /// <summary>
        /// Method to decompress OPT compressed CAP files
        /// </summary>
        /// <param name="inputStream"></param>
        /// <param name="outputStream"></param>
        /// <exception cref="CapException"></exception>
        public void DecompressOpt(Stream inputStream, Stream outputStream)
        {
            //Basic checks
            if (this.GetOptHeader(inputStream).Magic != CapFileStream.OptMagic)
            {
                // The OPT header has already been consumed at this point, so the stream sits on
                // the first block header.
                throw new CapException("Invalid OPT file specified for input.");
            }

            // Each block is a header followed by CompressedSize bytes of LZ4 data.
            var optBlockHeader = this.GetOptBlockHeader(inputStream); ;
            //As long as the block isn't empty, process it
            while (optBlockHeader.CompressedSize != 0 && optBlockHeader.UncompressedSize != 0)
            {
                // Checks that the compressed size fits in the remaining input before the buffer is
                // allocated.
                EnsureAvailable(inputStream, (ulong)optBlockHeader.CompressedSize);
                byte[] buffer = new byte[optBlockHeader.CompressedSize];
                inputStream.Read(buffer, 0, buffer.Length);
                //Use LZ4 for extraction to output stream
                var decompressed = LZ4.Decompress(buffer);
                outputStream.Write(decompressed, 0, decompressed.Length);
                // The next block header follows the block data directly. A header with either size
                // equal to zero ends the loop, and the output stream is left positioned at its
                // end.
                optBlockHeader = this.GetOptBlockHeader(inputStream);
            }
        }

        /// <summary>
        /// Method that reads the header of the CAP file
        /// </summary>
        /// <param name="sourceStream"></param>
        /// <returns></returns>
        /// <exception cref="CapFileStream.CapException"></exception>
        public CapHeader GetHeader(Stream sourceStream)
        {
            // Reads exactly the marshalled size of CapHeader from the current position, so the
            // caller must position the stream at the file start. Only IO errors are wrapped.
            CapHeader header;
            try
            {
                var buffer = new byte[Marshal.SizeOf(typeof(CapHeader))];
                sourceStream.Read(buffer, 0, buffer.Length);
                header = GetStruct<CapHeader>(buffer);
            }
            catch (IOException e)
            {
                throw new CapFileStream.CapException(e.Message, e);
            }
            return header;
        }

        /// <summary>
        /// Method that processes a map entry
        /// </summary>
        public MapEntry GetMapEntry(Stream stream, EntryHeader header)
        {
            // The map entry layout is link_kind, kind, target byte size, target path bytes,
            // original path byte size, then original path bytes, read strictly in that order.
            var mapEntry = new MapEntry();
            BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
            mapEntry.link_kind = reader.ReadUInt32();
            mapEntry.kind = reader.ReadUInt32();
            mapEntry.target_size = reader.ReadUInt32();
            // target_size is a byte count. It is checked against the remaining data before the
            // path buffer is allocated.
            EnsureAvailable(stream, mapEntry.target_size);
            byte[] pathBuffer = new byte[mapEntry.target_size];
            stream.Read(pathBuffer, 0, pathBuffer.Length);
            mapEntry.target_path = StringUtil.StringFromBytes(pathBuffer);
            // An empty target path is only logged; the entry is still read to its end and
            // returned.
            if (String.IsNullOrEmpty(mapEntry.target_path))
            {
                Log.Debug("Map entry target path is empty on read: " + mapEntry.orig_path + ".");
            }
            // The original path size follows the target path bytes directly, so the reads above
            // must consume exactly target_size bytes.
            mapEntry.orig_path_size = reader.ReadUInt32();
            EnsureAvailable(stream, mapEntry.orig_path_size);
            pathBuffer = new byte[mapEntry.orig_path_size];
            stream.Read(pathBuffer, 0, pathBuffer.Length);
            mapEntry.orig_path = StringUtil.StringFromBytes(pathBuffer);

            //Compare current source and target CAP match, only do this once
            if (_sourceMatch == System.String.Empty || _targetMatch == System.String.Empty)
            {
                // This detection runs only while either prefix is empty. Both the target path and
                // _filePath must match for anything to be stored. If _filePath never matches, the
                // check repeats for every map entry.
                Match targetMatch = CapRegex.Match(mapEntry.target_path);
                if (targetMatch.Success)
                {
                    var sourceMatch = CapRegex.Match(_filePath);
                    if (sourceMatch.Success)
                    {
                        // Both prefixes are stored together, so the rewrite below never runs with
                        // only one of them set by this method.
                        _targetMatch = targetMatch.Value;
                        _sourceMatch = sourceMatch.Value;
                    }
                }
            }

            //Replace if target is from different CAP REDIR folder than source
            if (_targetMatch != System.String.Empty && _sourceMatch != _targetMatch)
            {
                // Replace rewrites every occurrence of the old prefix in the path. For example, a
                // target under a folder ending "-3\" is moved to the current file's folder ending
                // "-5\". Targets without the old prefix stay unchanged.
                mapEntry.target_path = mapEntry.target_path.Replace(_targetMatch, _sourceMatch);
                // The size is recomputed as the UTF-16 byte count of the rewritten path with no
                // terminator added; for example, a 40-character path gives 80.
                mapEntry.target_size = (uint)Encoding.Unicode.GetByteCount(mapEntry.target_path);
            }

            return mapEntry;
        }

        /// <summary>
        /// Method that reads an OPT block header
        /// </summary>
        /// <param name="inputStream"></param>
        /// <returns></returns>
        /// <exception cref="CapException"></exception>
        public OptBlockHeader GetOptBlockHeader(Stream inputStream)
        {
            // Reads the marshalled size of OptBlockHeader from the current position. An all-zero
            // header read here ends the block loop in DecompressOpt.
            OptBlockHeader header;
            try
            {
                var buffer = new byte[Marshal.SizeOf(typeof(OptBlockHeader))];
                inputStream.Read(buffer, 0, buffer.Length);
                header = GetStruct<OptBlockHeader>(buffer);
            }
            catch (IOException e)
            {
                throw new CapException(e.Message, e);
            }
            return header;
        }
        
        /// <summary>
        /// Method that extracts OPT file header
        /// </summary>
        /// <param name="inputStream"></param>
        /// <returns></returns>
        /// <exception cref="CapException"></exception>
        public OptHeader GetOptHeader(Stream inputStream)
        {
            // Reads the marshalled size of OptHeader from the current position, which must be the
            // start of the OPT file.
            OptHeader header;
            try
            {
                var buffer = new byte[Marshal.SizeOf(typeof(OptHeader))];
                inputStream.Read(buffer, 0, buffer.Length);
                header = GetStruct<OptHeader>(buffer);
            }
            catch (IOException e)
            {
                throw new CapException(e.Message, e);
            }
            return header;
        }
        /// <summary>
        /// Method that reads a printer entry from a CAP file.
        /// Printer drivers needed to have the source path updated to match that of the latest possible CAP redir path
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="entryHeader"></param>
        /// <returns></returns>
        public PrinterDriverEntry GetPrinterDriverEntry(Stream stream, EntryHeader entryHeader)
        {
            // The layout is fourteen uint32 string sizes, version, the two halves of driver_date,
            // a 64-bit driver version, then the fourteen strings in the same order as their sizes.
            PrinterDriverEntry printerDriverEntry = new PrinterDriverEntry();
            BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
            Log.Debug("(PrinterDriverEntry) Reading numeric values.");
            printerDriverEntry.name_size = reader.ReadUInt32();
            printerDriverEntry.environment_size = reader.ReadUInt32();
            printerDriverEntry.driver_path_size = reader.ReadUInt32();
            printerDriverEntry.data_file_size = reader.ReadUInt32();
            printerDriverEntry.config_file_size = reader.ReadUInt32();
            printerDriverEntry.help_file_size = reader.ReadUInt32();
            printerDriverEntry.dependent_files_size = reader.ReadUInt32();
            printerDriverEntry.monitor_name_size = reader.ReadUInt32();
            printerDriverEntry.default_data_size = reader.ReadUInt32();
            printerDriverEntry.previous_names_size = reader.ReadUInt32();
            printerDriverEntry.mfg_name_size = reader.ReadUInt32();
            printerDriverEntry.oem_url_size = reader.ReadUInt32();
            printerDriverEntry.hardware_id_size = reader.ReadUInt32();
            printerDriverEntry.provider_size = reader.ReadUInt32();
            printerDriverEntry.version = reader.ReadUInt32();
            // The high half of the date is read before the low half.
            printerDriverEntry.driver_date.dwHighDateTime = (uint)reader.ReadInt32();
            printerDriverEntry.driver_date.dwLowDateTime = (uint)reader.ReadInt32();
            printerDriverEntry.driver_version = reader.ReadUInt64();
            Log.Debug("(PrinterDriverEntry) Reading strings.");
            // Each GetString call checks its size against the remaining data and advances the
            // stream, so the order here must match the size fields above.
            printerDriverEntry.name = this.GetString(stream, printerDriverEntry.name_size);
            printerDriverEntry.environment = this.GetString(stream, printerDriverEntry.environment_size);
            printerDriverEntry.driver_path = this.GetString(stream, printerDriverEntry.driver_path_size);
            printerDriverEntry.data_file = this.GetString(stream, printerDriverEntry.data_file_size);
            printerDriverEntry.config_file = this.GetString(stream, printerDriverEntry.config_file_size);
            printerDriverEntry.help_file = this.GetString(stream, printerDriverEntry.help_file_size);
            printerDriverEntry.dependent_files = this.GetString(stream, printerDriverEntry.dependent_files_size);
            printerDriverEntry.monitor_name = this.GetString(stream, printerDriverEntry.monitor_name_size);
            printerDriverEntry.default_data = this.GetString(stream, printerDriverEntry.default_data_size);
            printerDriverEntry.previous_names = this.GetString(stream, printerDriverEntry.previous_names_size);
            printerDriverEntry.mfg_name = this.GetString(stream, printerDriverEntry.mfg_name_size);
            printerDriverEntry.oem_url = this.GetString(stream, printerDriverEntry.oem_url_size);
            printerDriverEntry.hardware_id = this.GetString(stream, printerDriverEntry.hardware_id_size);
            printerDriverEntry.provider = this.GetString(stream, printerDriverEntry.provider_size);

            // Fills _sourceMatch from the file path only if no earlier map entry or printer read
            // has already set it.
            this.GetCurrentFileRedirPath();
            if (String.IsNullOrEmpty(_sourceMatch))
            {
                Log.Error("Could not determine current CAP redirect path. Unable to fix printer driver path information.");
                // Without a redirect root, the entry is returned with its paths exactly as stored
                // in the CAP.
                return printerDriverEntry;
            }

            //Get the full path string from source drive and the relative file path from registry
            //In 64-bit CAPs, this has 2 things to consider
            //If this is a 64-bit driver, we just extract normally
            //If this is a 32-bit driver *set*, we need to get driver from %SYSTEMROOT%\system32\spool\DRIVERS\W32x86\;
            //That *should* work. Otherwise we need to extract printer driver DLL at runtime to C:\Windows\System32\spool\drivers\

            printerDriverEntry.driver_path  = VirtualFsEntry.GetRedirectPath(_sourceMatch, printerDriverEntry.driver_path);
            // Only driver_path, data_file, config_file, help_file and dependent_files are rebased
            // under the redirect root; all other strings keep their stored values.
            printerDriverEntry.data_file    = VirtualFsEntry.GetRedirectPath(_sourceMatch, printerDriverEntry.data_file);
            printerDriverEntry.config_file  = VirtualFsEntry.GetRedirectPath(_sourceMatch, printerDriverEntry.config_file);
            printerDriverEntry.help_file    = VirtualFsEntry.GetRedirectPath(_sourceMatch, printerDriverEntry.help_file);

            //6.4.1 fix
            //Fix dependent files paths too
            string[] depFiles = VirtualRegValue.ToMultiString(printerDriverEntry.dependent_files.GetBytes());
            List<String> depFilesRedir = new List<String>();
            foreach (string depFile in depFiles)
            {
                var makeRedir = VirtualFsEntry.GetRedirectPath(_sourceMatch, depFile);
                depFilesRedir.Add(makeRedir);
            }
            var toString = VirtualRegManager.StringArrayToMultiString(depFilesRedir);
            printerDriverEntry.dependent_files = toString;

            return printerDriverEntry;
        }

        /// <summary>
        /// Method to read full blown printer entries from a CAP file.
        /// Also need to update the source path of print processor and port monitor path
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="entryHeader"></param>
        /// <returns></returns>
        public PrinterEntry GetPrinterEntry(Stream stream, EntryHeader entryHeader)
        {
            // The layout is two presence flags, eleven uint32 string sizes, eight uint64 values,
            // eleven strings, a port block of five 256-byte UTF-16 fields plus a uint32 type, then
            // an optional ACL header and an optional DEVMODE block.
            PrinterEntry printerEntry = new PrinterEntry();
            BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
            Log.Debug("(PrinterEntry) Reading numeric values.");
            //Numeric values. Easiest to read
            printerEntry.dacl_present = reader.ReadUInt32();
            printerEntry.devmode_present = reader.ReadUInt32();
            printerEntry.server_name_size = reader.ReadUInt32();
            printerEntry.printer_name_size = reader.ReadUInt32();
            printerEntry.share_name_size = reader.ReadUInt32();
            printerEntry.port_name_size = reader.ReadUInt32();
            printerEntry.driver_name_size = reader.ReadUInt32();
            printerEntry.comment_size = reader.ReadUInt32();
            printerEntry.location_size = reader.ReadUInt32();
            printerEntry.sep_file_size = reader.ReadUInt32();
            printerEntry.print_processor_size = reader.ReadUInt32();
            printerEntry.data_type_size = reader.ReadUInt32();
            printerEntry.parameters_size = reader.ReadUInt32();
            printerEntry.attributes = reader.ReadUInt64();
            printerEntry.priority = reader.ReadUInt64();
            printerEntry.default_priority = reader.ReadUInt64();
            printerEntry.start_time = reader.ReadUInt64();
            printerEntry.until_time = reader.ReadUInt64();
            printerEntry.status = reader.ReadUInt64();
            printerEntry.jobs = reader.ReadUInt64();
            printerEntry.average_ppm = reader.ReadUInt64();

            Log.Debug("(PrinterEntry) Reading string values.");
            //Get string values next
            printerEntry.server_name = this.GetString(stream, printerEntry.server_name_size);
            printerEntry.printer_name = this.GetString(stream, printerEntry.printer_name_size);
            printerEntry.share_name = this.GetString(stream, printerEntry.share_name_size);
            printerEntry.port_name = this.GetString(stream, printerEntry.port_name_size);
            printerEntry.driver_name = this.GetString(stream, printerEntry.driver_name_size);
            printerEntry.comment = this.GetString(stream, printerEntry.comment_size);
            printerEntry.location = this.GetString(stream, printerEntry.location_size);
            printerEntry.sep_file = this.GetString(stream, printerEntry.sep_file_size);
            printerEntry.print_processor = this.GetString(stream, printerEntry.print_processor_size);
            printerEntry.data_type = this.GetString(stream, printerEntry.data_type_size);
            printerEntry.parameters = this.GetString(stream, printerEntry.parameters_size);
            Log.Debug("(PrinterEntry) Reading printer port information.");
            // Each port field is a fixed 256 bytes, which is 128 UTF-16 characters. port_name
            // loses only trailing NULs, while the next four fields are cut at their first NUL.
            byte[] bytes = reader.ReadBytes(256);
            printerEntry.port.port_name = Encoding.Unicode.GetString(bytes);
            printerEntry.port.port_name = printerEntry.port.port_name.TrimEnd('\0');
            bytes = reader.ReadBytes(256);
            printerEntry.port.monitor_name = Encoding.Unicode.GetString(bytes);
            // Cutting at the first NUL drops anything stored after the terminator inside the fixed
            // field.
            int nullCharIndex = printerEntry.port.monitor_name.IndexOf('\0');
            if (nullCharIndex != -1)
            {
                printerEntry.port.monitor_name = printerEntry.port.monitor_name.Substring(0, nullCharIndex);
            }
            bytes = reader.ReadBytes(256);
            printerEntry.port.monitor_environemnt = Encoding.Unicode.GetString(bytes);
            nullCharIndex = printerEntry.port.monitor_environemnt.IndexOf('\0');
            if (nullCharIndex != -1)
            {
                printerEntry.port.monitor_environemnt = printerEntry.port.monitor_environemnt.Substring(0, nullCharIndex);
            }
            bytes = reader.ReadBytes(256);
            printerEntry.port.monitor_dll = Encoding.Unicode.GetString(bytes);
            nullCharIndex = printerEntry.port.monitor_dll.IndexOf('\0');
            if (nullCharIndex != -1)
            {
                printerEntry.port.monitor_dll = printerEntry.port.monitor_dll.Substring(0, nullCharIndex);
            }
            bytes = reader.ReadBytes(256);
            printerEntry.port.description = Encoding.Unicode.GetString(bytes);
            nullCharIndex = printerEntry.port.description.IndexOf('\0');
            if (nullCharIndex != -1)
            {
                printerEntry.port.description = printerEntry.port.description.Substring(0, nullCharIndex);
            }
            // The port type follows the five fixed-size fields.
            printerEntry.port.port_type = reader.ReadUInt32();
            // Only the value 1 counts as present. The ACL header read here is 8 bytes: two single
            // bytes and three uint16 values.
            if (printerEntry.dacl_present == 1)
            {
                Log.Debug("(PrinterEntry) Reading printer ACL information.");
                printerEntry.dacl.AclRevision = reader.ReadByte();
                printerEntry.dacl.Sbz1 = reader.ReadByte();
                printerEntry.dacl.AclSize = reader.ReadUInt16();
                printerEntry.dacl.AceCount = reader.ReadUInt16();
                printerEntry.dacl.Sbz2 = reader.ReadUInt16();
            }
            //If DevMode is present
            if (printerEntry.devmode_present == 1)
            {
                // The device name and the form name are each a fixed 64 bytes, which is 32 UTF-16
                // characters, with trailing NULs trimmed. The numeric fields between them are read
                // in the order shown.
                Log.Debug("(PrinterEntry) Reading printer DEVMODE information.");
                bytes = reader.ReadBytes(64);
                printerEntry.dev_mode.dmDeviceName = Encoding.Unicode.GetString(bytes);
                printerEntry.dev_mode.dmDeviceName = printerEntry.dev_mode.dmDeviceName.TrimEnd('\0');
                printerEntry.dev_mode.dmSpecVersion = reader.ReadInt16();
                printerEntry.dev_mode.dmDriverVersion = reader.ReadInt16();
                printerEntry.dev_mode.dmSize = reader.ReadInt16();
                printerEntry.dev_mode.dmDriverExtra = reader.ReadInt16();
                printerEntry.dev_mode.dmFields = (DM)reader.ReadInt32();
                printerEntry.dev_mode.dmOrientation = reader.ReadInt16();
                printerEntry.dev_mode.dmPaperSize = reader.ReadInt16();
                printerEntry.dev_mode.dmPaperLength = reader.ReadInt16();
                printerEntry.dev_mode.dmPaperWidth = reader.ReadInt16();
                printerEntry.dev_mode.dmScale = reader.ReadInt16();
                printerEntry.dev_mode.dmCopies = reader.ReadInt16();
                printerEntry.dev_mode.dmDefaultSource = reader.ReadInt16();
                printerEntry.dev_mode.dmPrintQuality = reader.ReadInt16();
                printerEntry.dev_mode.dmPosition.x = reader.ReadInt32();
                printerEntry.dev_mode.dmPosition.y = reader.ReadInt32();
                printerEntry.dev_mode.dmDisplayOrientation = reader.ReadInt32();
                printerEntry.dev_mode.dmDisplayFixedOutput = reader.ReadInt32();
                printerEntry.dev_mode.dmColor = reader.ReadInt16();
                printerEntry.dev_mode.dmDuplex = reader.ReadInt16();
                printerEntry.dev_mode.dmYResolution = reader.ReadInt16();
                printerEntry.dev_mode.dmTTOption = reader.ReadInt16();
                printerEntry.dev_mode.dmCollate = reader.ReadInt16();
                bytes = reader.ReadBytes(64);
                printerEntry.dev_mode.dmFormName = Encoding.Unicode.GetString(bytes);
                printerEntry.dev_mode.dmFormName = printerEntry.dev_mode.dmFormName.TrimEnd('\0');
                printerEntry.dev_mode.dmLogPixels = reader.ReadInt16();
                printerEntry.dev_mode.dmBitsPerPel = reader.ReadInt32();
                printerEntry.dev_mode.dmPelsWidth = reader.ReadInt32();
                printerEntry.dev_mode.dmPelsHeight = reader.ReadInt32();
                printerEntry.dev_mode.dmDisplayFlags = reader.ReadInt32();
                printerEntry.dev_mode.dmNup = reader.ReadInt32();
                printerEntry.dev_mode.dmDisplayFrequency = reader.ReadInt32();
            }

            // Same lazy lookup as for printer drivers, so a root found by an earlier entry is
            // reused.
            this.GetCurrentFileRedirPath();
            if (String.IsNullOrEmpty(_sourceMatch))
            {
                // Without a redirect root, the print processor and monitor DLL values are returned
                // unchanged, as their bare stored names.
                Log.Warn("Unable to determine current redirect path for CAP: " + _filePath + ". Print processor / port monitor may not be functional if the printer doesn't use system default ones.");
                return printerEntry;
            }

            //Get the full path string from source drive and the relative file path from registry
            var print_proc_path = PrinterUtil.GetProcessorDirectory(printerEntry.port.monitor_environemnt);
            Log.Debug($"Got print processor directory: {print_proc_path}. Determining full redirect path based on: {_sourceMatch}.");
            print_proc_path = VirtualFsEntry.GetRedirectPath(_sourceMatch, print_proc_path);
            // The processor name becomes a full DLL path; for example, the name "proc" becomes the
            // rebased directory joined with "proc.dll".
            printerEntry.print_processor = System.IO.Path.Combine(print_proc_path, printerEntry.print_processor + ".dll");
            // A relative monitor DLL name is first prefixed with the system directory; for
            // example, "mon.dll" becomes the system directory plus "\mon.dll". A rooted path is
            // used as is. Either result is then rebased.
            printerEntry.port.monitor_dll = VirtualFsEntry.GetRedirectPath(_sourceMatch, System.IO.Path.IsPathRooted(printerEntry.port.monitor_dll) ? printerEntry.port.monitor_dll : (Environment.SystemDirectory + @"\" + printerEntry.port.monitor_dll));

            Log.Debug("Returning read printer entry.");
            return printerEntry;
        }

        /// <summary>
        /// Method that processes a registry entry
        /// </summary>
        public RegistryEntry GetRegistryEntry(Stream stream, EntryHeader header)
        {
            // The layout is operation, data type, key name size, value name size, value name, key
            // name, a uint64 data size, then the data bytes. The value name is read before the key
            // name even though its size comes second.
            var registryEntry = new RegistryEntry();
            BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
            registryEntry.operation = reader.ReadUInt32();
            // An operation code above 4 returns a placeholder without reading the rest of the
            // entry. Its key_name_size of 10 equals the UTF-16 byte count of "ERROR", which is 5
            // characters of 2 bytes each.
            if (registryEntry.operation > 4)
            {
                //Error
                return new RegistryEntry()
                {
                    data = new byte[0],
                    data_size = 0,
                    value_name = "ERROR",
                    key_name = "ERROR",
                    key_name_size = 10,
                    operation = 0
                };
            }
            registryEntry.data_type = reader.ReadUInt32();
            registryEntry.key_name_size = reader.ReadUInt32();
            registryEntry.value_name_size = reader.ReadUInt32();

            registryEntry.value_name = GetString(stream, registryEntry.value_name_size);
            registryEntry.key_name = GetString(stream, registryEntry.key_name_size);
            registryEntry.data_size = reader.ReadUInt64();
            // EnsureAvailable also caps the size at Array.MaxLength, which keeps the int casts
            // below within range.
            EnsureAvailable(stream, registryEntry.data_size);
            registryEntry.data = new byte[registryEntry.data_size];
            stream.Read(registryEntry.data, 0, (int)registryEntry.data_size);
            //Workaround to match other CAP read/write code
            if (registryEntry.data_type == 2 || //REG_EXPAND_SZ are bugged and miss always 1 character in the end
                registryEntry.data_type == 1 || //REG_SZ are bugged and miss always 1 character in the end
                (registryEntry.data_type == 7 && registryEntry.data_size == 0))
            { //Empty multistrings have to *always* have a "size" of 2 bytes (0x0000)
                // Types 1 (REG_SZ) and 2 (REG_EXPAND_SZ) always gain two zero bytes, one UTF-16
                // NUL. For example, 10 bytes become 12 and original_data_size keeps 10. An empty
                // type 7 (REG_MULTI_SZ) value grows from 0 to 2. original_data_size is set only in
                // these cases.
                Array.Resize(ref registryEntry.data, (int)registryEntry.data_size + 2);
                registryEntry.original_data_size = registryEntry.data_size;
                registryEntry.data_size += 2; //Add terminating null char
            }
            return registryEntry;
        }

        /// <summary>
        /// Method that processes a service entry
        /// </summary>
        /// <returns></returns>
        public ServiceEntry GetServiceEntry(Stream stream, EntryHeader entryHeader)
        {
            // The layout is service type, start type, error control, seven uint32 string sizes,
            // then the service name, display name, binary path, load order group, dependency
            // bytes, start name and password.
            ServiceEntry serviceEntry = new ServiceEntry();
            BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
            serviceEntry.service_type = reader.ReadUInt32();
            serviceEntry.start_type = reader.ReadUInt32();
            serviceEntry.error_control = reader.ReadUInt32();
            serviceEntry.service_name_size = reader.ReadUInt32();
            serviceEntry.display_name_size = reader.ReadUInt32();
            serviceEntry.binary_path_size = reader.ReadUInt32();
            serviceEntry.load_order_group_size = reader.ReadUInt32();
            serviceEntry.dependencies_size = reader.ReadUInt32();
            serviceEntry.service_start_name_size = reader.ReadUInt32();
            serviceEntry.password_size = reader.ReadUInt32();

            serviceEntry.service_name = this.GetString(stream, serviceEntry.service_name_size);
            serviceEntry.display_name = this.GetString(stream, serviceEntry.display_name_size);
            serviceEntry.binary_path = this.GetString(stream, serviceEntry.binary_path_size);
            serviceEntry.load_order_group = this.GetString(stream, serviceEntry.load_order_group_size);

            // Dependencies are read as raw bytes and decoded as registry type 7, a multi-string.
            // If decoding does not yield a string array, dependencies stays unset, but the bytes
            // are still consumed.
            EnsureAvailable(stream, serviceEntry.dependencies_size);
            byte[] depBytes = new byte[serviceEntry.dependencies_size];
            reader.Read(depBytes, 0, depBytes.Length);
            var dependenciesArray = VirtualRegValue.GetValueFromByteArray(7, depBytes) as string[];
            if (dependenciesArray != null)
            {
                //And then list out
                foreach (var dependency in dependenciesArray)
                {
                    Log.Debug("Found service dependency: " + dependency);
                }
                // The decoded dependency names are turned back into a single multi-string value.
                serviceEntry.dependencies = VirtualRegManager.StringArrayToMultiString(dependenciesArray);
            }

            serviceEntry.service_start_name = this.GetString(stream, serviceEntry.service_start_name_size);
            serviceEntry.password = this.GetString(stream, serviceEntry.password_size);

            Log.Debug($"Read display name (before processing): {serviceEntry.display_name} and binary path: {serviceEntry.binary_path}.");

            //Check if there is a double [[ ]] string that includes the registry entry in addition to the display name
            if (serviceEntry.display_name.Contains("[["))
            {
                //We need display_name and service_security_sddl
                //Does display_name start and end with the result
                if (serviceEntry.display_name.StartsWith("[[") && serviceEntry.display_name.EndsWith("]]"))
                {
                    // A display name made up only of "[[...]]" is treated as an SDDL string alone.
                    // For example, "[[S]]" sets SDDL to "S" and leaves the display name empty.
                    Log.Debug("Empty display name (only SDDL) present. Setting SDDL to be: " + serviceEntry.display_name + ".");
                    serviceEntry.service_security_sddl = serviceEntry.display_name.TrimStart('[').TrimEnd(']');
                    serviceEntry.display_name = "";
                }
                else
                {
                    // Splitting on "[[" and trimming the "]" characters turns "Name[[S]]" into
                    // "Name" and "S". Only the first two parts are used.
                    var results = serviceEntry.display_name.Split(new string[] { "[[" }, System.StringSplitOptions.RemoveEmptyEntries).Select(s => s.TrimEnd(']')).ToList();
                    //results[0] is display name
                    //results[1] is service registry entry
                    if (results.Count < 2)
                    {
                        // For example, "[[S" with no closing brackets splits into a single part.
                        // The entry is then logged and returned with the raw display name and no
                        // SDDL.
                        Log.Debug("Unexpectedly couldn't find display name and SDDL in: " + serviceEntry.display_name + ".");
                        //6.6.0 - added service logging in case we don't know what's going on
                        Util.ServiceUtil.LogServiceEntry(serviceEntry);
                        return serviceEntry;
                    }

                    // The first part becomes the visible display name and the second part becomes
                    // the security descriptor string.
                    serviceEntry.display_name = results[0];
                    serviceEntry.service_security_sddl = results[1];
                }
                Log.Debug("Read : " + serviceEntry.service_name + " from CAP after processing SDDL.");
                //6.6.0 - added service logging in case we don't know what's going on
                Util.ServiceUtil.LogServiceEntry(serviceEntry);
            }
            else
            {
                //Just log the result as read
                Util.ServiceUtil.LogServiceEntry(serviceEntry);
            }
            return serviceEntry;
        }

        /// <summary>
        /// Helper method to get a string of a certain size from a stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="stringSize"></param>
        /// <returns></returns>
        protected string GetString(Stream stream, uint stringSize)
        {
            // Reads exactly stringSize bytes; for example, a size of 10 consumes 10 bytes. A size
            // of 0 reads nothing and passes an empty buffer to StringFromBytes.
            EnsureAvailable(stream, stringSize);
            byte[] buffer = new byte[stringSize];
            stream.Read(buffer, 0, buffer.Length);
            return StringUtil.StringFromBytes(buffer);
        }

        /// <summary>
        /// Helper method to verify that a size read from the stream fits in the remaining data
        /// </summary>
        private static void EnsureAvailable(Stream stream, ulong size)
        {
            // Remaining data is clamped at zero when the position is past the end. For example,
            // with a length of 100, a position of 90 and a size of 16, the check throws.
            long remaining = Math.Max(0L, stream.Length - stream.Position);
            if (size > (ulong)remaining || size > (ulong)Array.MaxLength)
            {
                throw new CapException("Entry size exceeds the remaining CAP data.");
            }
        }

        /// <summary>
        /// Method that checks if source CAP file path has CAP path in it
        /// </summary>
        private void GetCurrentFileRedirPath()
        {
            // Runs the match only while _sourceMatch is empty. A non-matching path leaves it
            // empty, so the match is tried again on the next call.
            if (String.IsNullOrEmpty(_sourceMatch))
            {
                Match sourceMatch = CapRegex.Match(_filePath);
                if (sourceMatch.Success)
                {
                    this._sourceMatch = sourceMatch.Value;
                }
            }
        }
    }
}

/*
 * Reads a CAP file into memory and walks its chain of typed entries. It first decompresses the
 * file when its name ends in .opt, since an OPT file is a header followed by LZ4 blocks. After the
 * CAP header's magic value is checked, each entry header is read in turn and its payload is
 * decoded by type: 0 registry, 1 map, 4 service, 5 printer driver, 7 printer; any other type is
 * skipped by its DataSize. GetEntriesByType gathers the decoded entries into lists, while Process
 * hands each one to an ICapProcessor between StartProcessing and CompleteProcessing calls. The two
 * cached roots, _targetMatch and _sourceMatch, are set on first need and then rewrite recorded
 * paths from the root stored in the CAP to the root the file now lives under.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Polly;
using VirtFsService.Extensions;
using VirtFsService.Model;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using static VirtFsService.CapSupport.CapFileStream;
using VirtFsService.Common.VirtualReg;
using VirtFsService.Common.Util;
using VirtFsService.Common.Util.Native;

namespace VirtFsService.CapSupport;

/// <summary>
/// Each instance is bound to one file path, and the roots it detects stay cached for the instance's
/// lifetime.
/// </summary>
public class AdvancedCapReader
{
    private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Matches a drive letter, a colon and a backslash, then greedily any text up to the last digit
    /// group shaped dddd-dd-dd that is followed by UTC, then the rest of that path segment and its
    /// closing backslash. The match is not anchored, so it can start anywhere in the input. The
    /// match value is used as the root folder of a CAP.
    /// </summary>
    public static readonly Regex CapRegex = new Regex(@"(\w:\\.*\d{4}-\d{2}-\d{2}UTC[^\\]*\\)", RegexOptions.Compiled);

    private readonly string _filePath;

    /// <summary>
    /// Both start empty. _targetMatch is the root found in a map entry's recorded target path, and
    /// _sourceMatch is the root found in _filePath. An empty value means not yet found; once set,
    /// neither value is ever reset.
    /// </summary>
    private string _sourceMatch = string.Empty;
    private string _targetMatch = string.Empty;

    /// <summary>
    /// Only stores the path; no file access happens until a read method is called.
    /// </summary>
    public AdvancedCapReader(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// Returns the matched root, including its trailing backslash, or an empty string when the path
    /// contains no dated UTC segment.
    /// </summary>
    public static string GetCapRootDir(string redirectPath)
    {
        Match match = CapRegex.Match(redirectPath);
        if (match.Success)
        {
            return match.Value;
        }

        return string.Empty;
    }

    /// <summary>
    /// Decodes every entry of the file into one list per entry type. Unlike Process, it reads no
    /// footer or metadata and leaves unknown entry types out. A read failure surfaces as a
    /// CapException from TryGetFileStream rather than being logged and swallowed.
    /// </summary>
    public void GetEntriesByType(out List<RegistryEntry> regEntries, out List<MapEntry> mapEntries,
        out List<ServiceEntry> serviceEntries, out List<PrinterDriverEntry> printerDriverEntries, out List<PrinterEntry> printerEntries)
    {
        List<MapEntry> localMapEntries = new List<MapEntry>();
        List<RegistryEntry> localRegEntries = new List<RegistryEntry>();
        List<ServiceEntry> localServiceEntries = new List<ServiceEntry>();
        List<PrinterDriverEntry> localPrinterDriverEntries = new List<PrinterDriverEntry>();
        List<PrinterEntry> localPrinterEntries = new List<PrinterEntry>();
        // The stream is a MemoryStream over the whole file, positioned at 0, so the header read
        // below starts at the beginning.
        using (Stream cap = TryGetFileStream())
        {
            Stream sourceStream = cap;
            // The lower-casing makes the extension check case-insensitive, so a name ending in
            // .OPT also matches. DecompressOpt leaves the new stream positioned at its end, hence
            // the seek back to 0 before parsing.
            if (_filePath.ToLower().EndsWith(".opt"))
            {
                MemoryStream ms = new MemoryStream();
                DecompressOpt(sourceStream, ms);
                sourceStream = ms;
                sourceStream.Seek(0, SeekOrigin.Begin);
            }

            // The CAP header sits at offset 0 of the (decompressed) data; any mismatch of its
            // magic value rejects the whole file.
            if (GetHeader(sourceStream).Magic != CapFileStream.CapMagic)
            {
                throw new CapException("Invalid CAP file specified. Unable to read CAP contents.");
            }

            // The entry header is a fixed-size struct, read by its marshalled size straight from
            // the current stream position.
            byte[] entryBuffer = new byte[Marshal.SizeOf(typeof(CapFileStream.EntryHeader))];
            sourceStream.Read(entryBuffer, 0, entryBuffer.Length);
            CapFileStream.EntryHeader entryHeader = CapFileStream.GetStruct<CapFileStream.EntryHeader>(entryBuffer);
            // The Offset field only decides whether to continue and is never used for seeking;
            // reading is strictly sequential. A short read at the end leaves the freshly
            // allocated, zero-filled buffer partly empty, which normally yields Offset 0 and ends
            // the loop.
            while (entryHeader.Offset > 0 && entryHeader.Offset < (ulong)sourceStream.Length)
            {
                if (entryHeader.EntryType == 1u)
                {
                    MapEntry me = GetMapEntry(sourceStream, entryHeader);
                    localMapEntries.Add(me);
                }
                else if (entryHeader.EntryType == 0u)
                {
                    RegistryEntry re = GetRegistryEntry(sourceStream, entryHeader);
                    localRegEntries.Add(re);
                }
                else if (entryHeader.EntryType == 4u)
                {
                    Logger.Debug($"Reading service entry.");
                    ServiceEntry se = GetServiceEntry(sourceStream, entryHeader);
                    localServiceEntries.Add(se);
                }
                else if (entryHeader.EntryType == 5u)
                {
                    Logger.Debug("Reading printer driver entry.");
                    PrinterDriverEntry pde = GetPrinterDriverEntry(sourceStream, entryHeader);
                    localPrinterDriverEntries.Add(pde);
                }
                else if (entryHeader.EntryType == 7u)
                {
                    Logger.Debug("Reading printer entry.");
                    PrinterEntry pe = GetPrinterEntry(sourceStream, entryHeader);
                    localPrinterEntries.Add(pe);
                }
                else
                {
                    // Unknown entry types are skipped by the header's DataSize, so new types don't
                    // break the walk.
                    sourceStream.Seek((long)entryHeader.DataSize, SeekOrigin.Current);
                }

                // The next header is read from wherever the entry reader stopped, so each
                // Get...Entry method must consume exactly its entry's bytes for the chain to stay
                // aligned.
                entryBuffer = new byte[Marshal.SizeOf(typeof(CapFileStream.EntryHeader))];
                sourceStream.Read(entryBuffer, 0, entryBuffer.Length);
                entryHeader = CapFileStream.GetStruct<CapFileStream.EntryHeader>(entryBuffer);
            }

            mapEntries = localMapEntries;
            regEntries = localRegEntries;
            serviceEntries = localServiceEntries;
            printerDriverEntries = localPrinterDriverEntries;
            printerEntries = localPrinterEntries;
            // Orders by key_name_size first, then by operation. A subkey's full name is always
            // longer than its parent's, so parents come before their children. For example, sizes
            // 40, 20 and 20 with operations 2 and 1 end up as (20,1), (20,2), (40,…).
            regEntries.Sort(new Comparison<RegistryEntry>((entry, registryEntry) =>
            {
                int co = entry.key_name_size.CompareTo(registryEntry.key_name_size);
                if (co != 0) return co;
                return entry.operation.CompareTo(registryEntry.operation);
            }));
        }
    }

    /// <summary>
    /// Streams the entries of one file to the processor instead of collecting them. Any exception
    /// raised inside the try, whether from reading, parsing or a processor call, is logged and
    /// swallowed. CompleteProcessing still runs afterwards, even when StartProcessing was never
    /// reached.
    /// </summary>
    public void Process(ICapProcessor processor, bool ignoreDeps = false)
    {
        try
        {
            // Ten delays allow up to eleven attempts, with about 19 seconds of waiting in total.
            // Only thrown exceptions, such as GetFileBuffer's I/O errors, are retried. Its other
            // failures return null, and a null is turned into a CapException just below.
            byte[] capBuffer = Policy
                .Handle<Exception>()
                .WaitAndRetry(new[]
                {
                    TimeSpan.FromSeconds(1), 
                    TimeSpan.FromSeconds(2), 
                    TimeSpan.FromSeconds(3),
                    TimeSpan.FromSeconds(1), 
                    TimeSpan.FromSeconds(2), 
                    TimeSpan.FromSeconds(3),
                    TimeSpan.FromSeconds(1), 
                    TimeSpan.FromSeconds(2), 
                    TimeSpan.FromSeconds(3),
                    TimeSpan.FromSeconds(1), 
                }, (exception, timeSpan, retryCount, context) =>
                {
                    Logger.Error(
                        $"Error occurred reading CAP file: {_filePath}: {exception.Message}. Waiting {timeSpan.Seconds} seconds before next retry. Retry attempt {retryCount}."
                    );
                })
                .Execute(() =>
                {
                    return GetFileBuffer();
                });
            if (capBuffer == null)
            {
                throw new CapException($"Unable to read CAP file after 10x retries.");
            }

            using (MemoryStream cap = new MemoryStream(capBuffer))
            {
                Stream sourceStream = cap;
                if (_filePath.ToLower().EndsWith(".opt"))
                {
                    MemoryStream ms = new MemoryStream();
                    DecompressOpt(sourceStream, ms);
                    sourceStream = ms;
                    sourceStream.Seek(0, SeekOrigin.Begin);
                }

                // Reads the trailing footer and any JSON metadata, and leaves the stream at
                // position 0. The header check below relies on that position.
                GetFooterAndMetadata(_filePath, sourceStream, out CapMetadata metadata);
                if (metadata != null)
                {
                    Logger.Debug($"Stream opened for CAP: {_filePath}. Metadata is present. Name: {metadata.Name}. ID: {metadata.Id}. Dependent CAPS: {metadata.DependentCaps?.Count}");
                }

                // With ignoreDeps set, the processor receives null metadata, so it sees no
                // dependent CAPs even when the file lists some.
                processor.StartProcessing(_filePath, ignoreDeps ? null : metadata);

                // Runs after StartProcessing, so a processor can be started for a file that is
                // then rejected here.
                if (GetHeader(sourceStream).Magic != CapFileStream.CapMagic)
                {
                    throw new CapException("Invalid CAP file specified. Unable to read CAP contents.");
                }

                byte[] entryBuffer = new byte[Marshal.SizeOf(typeof(CapFileStream.EntryHeader))];
                sourceStream.Read(entryBuffer, 0, entryBuffer.Length);
                CapFileStream.EntryHeader entryHeader = CapFileStream.GetStruct<CapFileStream.EntryHeader>(entryBuffer);
                // Same sequential walk as in GetEntriesByType; each decoded entry is passed to the
                // processor as soon as it is read, in file order.
                while (entryHeader.Offset > 0 && entryHeader.Offset < (ulong)sourceStream.Length)
                {
                    if (entryHeader.EntryType == 1u)
                    {
                        MapEntry me = GetMapEntry(sourceStream, entryHeader);
                        processor.ProcessMap(me);
                    }
                    else if (entryHeader.EntryType == 0u)
                    {
                        RegistryEntry re = GetRegistryEntry(sourceStream, entryHeader);
                        processor.ProcessRegistry(re);
                    }
                    else if (entryHeader.EntryType == 4u)
                    {
                        Logger.Debug($"Reading service entry.");
                        ServiceEntry se = GetServiceEntry(sourceStream, entryHeader);
                        processor.ProcessService(se);
                    }
                    else if (entryHeader.EntryType == 5u)
                    {
                        Logger.Debug("Reading printer driver entry.");
                        PrinterDriverEntry pde = GetPrinterDriverEntry(sourceStream, entryHeader);
                        processor.ProcessPrinterDriver(pde);
                    }
                    else if (entryHeader.EntryType == 7u)
                    {
                        Logger.Debug("Reading printer entry.");
                        PrinterEntry pe = GetPrinterEntry(sourceStream, entryHeader);
                        processor.ProcessPrinter(pe);
                    }
                    else
                    {
                        sourceStream.Seek((long)entryHeader.DataSize, SeekOrigin.Current);
                    }

                    entryBuffer = new byte[Marshal.SizeOf(typeof(CapFileStream.EntryHeader))];
                    sourceStream.Read(entryBuffer, 0, entryBuffer.Length);
                    entryHeader = CapFileStream.GetStruct<CapFileStream.EntryHeader>(entryBuffer);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged here; the caller cannot tell from this method whether the CAP
            // was processed.
            Logger.Error($"Error when reading CAP file: {_filePath}. Can not activate CAP. Error: {ex}");
        }

        // Always reached, whether the try block completed or failed, so the processor can close
        // out its state.
        processor.CompleteProcessing();
        Logger.Debug($"Processing CAP path: {_filePath} completed.");
    }

    /// <summary>
    /// Reads the whole file, or returns null on failure; an I/O error (a file locked or missing)
    /// is rethrown, so that the callers' retry policies try again. When managed access is denied,
    /// it falls back to a native handle opened through NativeMethods.CreateFile. The buffer must
    /// hold the full file length, and a short read counts as a failure.
    /// </summary>
    protected byte[] GetFileBuffer()
    {
        try
        {
            // This FileStream constructor asks for read and write access. A file without write
            // permission therefore raises UnauthorizedAccessException, which sends control into
            // the read-only native fallback below.
            using (FileStream fs = new FileStream(_filePath, FileMode.Open))
            {
                return fs.ReadEntireStream(32768);
            }
        }
        catch(UnauthorizedAccessException unAuthExc)
        {
            Logger.Warn($"Unauthorized access error when reading CAP file: {_filePath}. Error: {unAuthExc}");
            Logger.Info("Falling back to native file operations.");
            // The fallback opens for reading with FileShare.None. If another handle to the file is
            // open, the returned handle is invalid and the method returns null.
            using (SafeFileHandle fileHandle = NativeMethods.CreateFile(_filePath, FileAccess.Read, FileShare.None, IntPtr.Zero,
                       FileMode.Open, FileAttributes.None, IntPtr.Zero))
            {
                if (fileHandle.IsInvalid)
                {
                    Logger.Error($"Error creating file handle for CAP: {_filePath}. Unable to read CAP contents.");
                    return null;
                }

                // The buffer is sized from the file length looked up separately. An exception
                // thrown inside this catch block, here or in the reads below, is not handled by
                // the sibling catch clauses; it leaves the method directly.
                byte[] buffer = new byte[new ZetaLongPaths.ZlpFileInfo(_filePath).Length];
                using (FileStream capFileStream = new FileStream(fileHandle, FileAccess.Read))
                {
                    int read = capFileStream.Read(buffer, 0, buffer.Length);
                    if (read != buffer.Length)
                    {
                        Logger.Error($"Error reading CAP file: {_filePath}. Read {read} bytes out of {buffer.Length}.");
                        return null;
                    }

                    return buffer;
                }
            }
        }
        catch (IOException ioException)
        {
            Logger.Error($"IO error when reading CAP file: {_filePath}. Error: {ioException}");
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error($"Error when reading CAP file: {_filePath}. Error: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Footer layout, read from the last 28 bytes: a UInt64 magic, an Int32 metadata size, a UInt64
    /// directory offset and a UInt64 operation count (8+4+8+8). When the magic equals CapMagic and
    /// the size is positive, the metadata is UTF-16 JSON placed directly before the footer. Any
    /// failure, including malformed JSON, is rethrown as CapException.
    /// </summary>
    public static CapFooter GetFooterAndMetadata(string capFilePath, Stream sourceStream, out CapMetadata metadata)
    {
        metadata = null;
        CapFooter footer;
        // The size is the stream's, which for an OPT file is the decompressed CAP's.
        var capSize = sourceStream.Length;
        // An empty stream yields a default footer and null metadata without touching the stream.
        if (capSize == 0)
        {
            Logger.Debug($"Unable to determine the size of the file at path: {capFilePath}. Unable to retreive footer and metadata.");
            return new CapFooter();
        }
        Logger.Debug($"Size of input CAP: {capSize} bytes.");
        try
        {
            // The buffer itself is never filled; only its length of 28 is used to locate the
            // footer.
            byte[] footerBuffer = new byte[28];
            // For a stream shorter than 28 bytes this seek lands before the start; MemoryStream
            // then throws IOException, which is wrapped below.
            sourceStream.Seek(capSize - footerBuffer.Length, SeekOrigin.Begin);
            BinaryReader br = new BinaryReader(sourceStream, Encoding.Unicode); 
            Logger.Debug($"Cap file position set to: {sourceStream.Position}. Reading metadata contents.");
            footer = new CapFooter()
            {
                MetadataMagic = br.ReadUInt64(),
                Metadatasize = br.ReadInt32(),
                DirectoryOffset = br.ReadUInt64(),
                OperationCount = br.ReadUInt64()
            };
            Logger.Debug($"Footer information: Magic: {footer.MetadataMagic:X}. MetaSize: {footer.Metadatasize}. DirOffset: {footer.DirectoryOffset}. OpCount: {footer.OperationCount}");
            // Both conditions are needed: a file without metadata ends in ordinary entry data,
            // whose bytes will not normally form the magic value.
            if(footer.MetadataMagic == CapFileStream.CapMagic && footer.Metadatasize > 0)
            {
                //then we have metadata at the end of this file - seek back length of the footer and length of the metadata
                sourceStream.Seek(capSize - (footerBuffer.Length + footer.Metadatasize), SeekOrigin.Begin);
                // Example: a 10000-byte stream with Metadatasize 200 has its footer at 9972 and
                // its metadata from 9772 up to 9972.
                EnsureAvailable(sourceStream, (ulong)footer.Metadatasize);
                byte[] metaBuffer = new byte[footer.Metadatasize];
                sourceStream.Read(metaBuffer, 0, metaBuffer.Length); 
                // The metadata bytes are decoded as UTF-16 little-endian before being deserialized
                // into CapMetadata.
                var metaString = Encoding.Unicode.GetString(metaBuffer);
                metadata = JsonConvert.DeserializeObject<CapMetadata>(metaString);
            }
            else
            {
                Logger.Debug($"No metadata is present in CAP: {capFilePath}.");
            }
            //Reposition just to be safe
            sourceStream.Seek(0, SeekOrigin.Begin);
        }
        catch (IOException ioEx)
        {
            // IOException and every other exception take the same route: they are logged at debug
            // level and rethrown as CapException with the original as the inner exception.
            Logger.Debug($"Error in getting footer and metadata from CAP: {capFilePath}. Error: {ioEx}");
            throw new CapException(ioEx.Message, ioEx);
        }
        catch (Exception ex)
        {
            Logger.Debug($"Error in getting footer and metadata from CAP: {capFilePath}. Error: {ex}");
            throw new CapException(ex.Message, ex);
        }

        return footer;
    }
    
    /// <summary>
    /// Expects an OPT header with OptMagic, followed by a sequence of block headers, each followed
    /// by CompressedSize bytes of LZ4 data. Each block is decompressed and appended to outputStream
    /// in order, leaving outputStream positioned at its end.
    /// </summary>
    public void DecompressOpt(Stream inputStream, Stream outputStream)
    {
        CapFileStream.OptHeader header = GetOptHeader(inputStream);
        if (header.Magic != CapFileStream.OptMagic)
        {
            throw new CapException("Invalid OPT file specified for input.");
        }

        CapFileStream.OptBlockHeader bh = GetOptBlockHeader(inputStream);
        // Decompression stops at a block header whose CompressedSize or UncompressedSize is 0; a
        // short read at the end of the input normally yields such a zeroed header.
        while (bh.CompressedSize != 0)
        {
            //Skip reading last null entry
            if (bh.UncompressedSize == 0)
            {
                break;
            }

            // A block that claims more bytes than remain in the input fails as CapException before
            // the buffer is allocated.
            EnsureAvailable(inputStream, (ulong)bh.CompressedSize);
            byte[] compressedBuffer = new byte[bh.CompressedSize];
            inputStream.Read(compressedBuffer, 0, compressedBuffer.Length);
            // UncompressedSize is only used as a stop marker; the output length is whatever the
            // decompressor returns.
            byte[] blockData = LZ4Sharp.LZ4.Decompress(compressedBuffer);
            outputStream.Write(blockData, 0, blockData.Length);

            bh = GetOptBlockHeader(inputStream);
        }
    }

    

    /// <summary>
    /// Reads the CAP header struct from the current position, so callers must first place the
    /// stream at 0. Only IOException is converted to CapException.
    /// </summary>
    public CapFileStream.CapHeader GetHeader(Stream sourceStream)
    {
        CapFileStream.CapHeader header;
        try
        {
            byte[] buffer = new byte[Marshal.SizeOf(typeof(CapFileStream.CapHeader))];
            sourceStream.Read(buffer, 0, buffer.Length);
            header = CapFileStream.GetStruct<CapFileStream.CapHeader>(buffer);
        }
        catch (IOException ex)
        {
            throw new CapFileStream.CapException(ex.Message, ex);
        }

        return header;
    }

    /// <summary>
    /// Entry layout: link_kind, kind and target_size as UInt32 values, then target_size bytes of
    /// path, then orig_path_size as a UInt32 and that many bytes of path. After reading, the target
    /// path may be retargeted to the CAP's current root.
    /// </summary>
    public MapEntry GetMapEntry(Stream stream, CapFileStream.EntryHeader header)
    {
        MapEntry me = new MapEntry();
        // BinaryReader's integer reads take exactly their own bytes from the stream, so mixing
        // them with direct stream.Read calls keeps one shared position.
        BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
        me.link_kind = reader.ReadUInt32();
        me.kind = reader.ReadUInt32();
        me.target_size = reader.ReadUInt32();
        EnsureAvailable(stream, me.target_size);
        byte[] buffer = new byte[me.target_size];
        stream.Read(buffer, 0, buffer.Length);
        me.target_path = StringUtil.StringFromBytes(buffer);

        if (string.IsNullOrEmpty(me.target_path))
        {
            Logger.Debug($"Map entry target path is empty on read: {me.orig_path}.");
        }
        
        me.orig_path_size = reader.ReadUInt32();
        EnsureAvailable(stream, me.orig_path_size);
        buffer = new byte[me.orig_path_size];
        stream.Read(buffer, 0, buffer.Length);
        me.orig_path = StringUtil.StringFromBytes(buffer);
        
        // Roots are detected once, from the first map entry whose target path contains a CAP root
        // while _filePath does too. Until both roots are found, every following map entry tries
        // again.
        if (_sourceMatch == string.Empty || _targetMatch == string.Empty)
        {
            //Do path determine
            Match targetMatch = CapRegex.Match(me.target_path);
            Logger.Debug($"Target match: {targetMatch?.Value}.");
            if (targetMatch.Success)
            {
                // The source root comes from the file's current location, which may differ from
                // where the CAP was built.
                Match sourceMatch = CapRegex.Match(_filePath);
                Logger.Debug($"Source match: {sourceMatch?.Value}.");
                if (sourceMatch.Success)
                {
                    //We found a match
                    _targetMatch = targetMatch.Value;
                    _sourceMatch = sourceMatch.Value;
                }
                else
                {
                    Logger.Warn($"Unable to determine source match for CAP file: {_filePath}. Unable to retarget CAP file.");
                }
            }
            else
            {
                Logger.Warn($"Unable to match target path: {me.target_path} to a valid CAP path.");
            }

        }
        
        // If the old root is empty, or both roots are equal, the target path is left unchanged.
        // Otherwise, every occurrence of the old root in the path is replaced with the new one,
        // and target_size follows the new path.
        if(_targetMatch != string.Empty && _sourceMatch != _targetMatch)
        {
            // string.Replace is ordinal and case-sensitive, so a target path whose root differs
            // only in letter case is left unrewritten.
            me.target_path = me.target_path.Replace(_targetMatch, _sourceMatch);
            // The size is recomputed in UTF-16 bytes for the new string, with no terminator
            // counted. For example, a 10-character path gives 20.
            me.target_size = (uint)Encoding.Unicode.GetByteCount(me.target_path);
        }
        else
        {
            Logger.Debug("Source match equals target match. Not updating path.");
        }

        return me;
    }
    /// <summary>
    /// Reads one fixed-size OPT block header from the current position; an IOException becomes
    /// CapException.
    /// </summary>
    public CapFileStream.OptBlockHeader GetOptBlockHeader(Stream inputStream)
    {
        CapFileStream.OptBlockHeader blockHeader;
        try
        {
            byte[] buffer = new byte[Marshal.SizeOf(typeof(CapFileStream.OptBlockHeader))];
            inputStream.Read(buffer, 0, buffer.Length);
            blockHeader = CapFileStream.GetStruct<CapFileStream.OptBlockHeader>(buffer);
        }
        catch (IOException ex)
        {
            throw new CapException(ex.Message, ex);
        }

        return blockHeader;
    }
    /// <summary>
    /// Reads the OPT file header from the current position, which must be the start of the
    /// compressed input.
    /// </summary>
    public CapFileStream.OptHeader GetOptHeader(Stream inputStream)
    {
        CapFileStream.OptHeader header;
        try
        {
            byte[] buffer = new byte[Marshal.SizeOf(typeof(CapFileStream.OptHeader))];
            inputStream.Read(buffer, 0, buffer.Length);
            header = CapFileStream.GetStruct<CapFileStream.OptHeader>(buffer);
        }
        catch (IOException ex)
        {
            throw new CapException(ex.Message, ex);
        }

        return header;
    }

    /// <summary>
    /// Entry layout: fourteen UInt32 string sizes, then version, the driver date's high and low
    /// parts, and a UInt64 driver version. The fourteen strings follow in the same order as their
    /// sizes. Afterwards the file paths are rewritten under the CAP's current root.
    /// </summary>
    public PrinterDriverEntry GetPrinterDriverEntry(Stream stream, CapFileStream.EntryHeader entryHeader)
    {
        PrinterDriverEntry pde = new PrinterDriverEntry();
        BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
        Logger.Debug("(PrinterDriverEntry) Reading numeric values.");
        pde.name_size = reader.ReadUInt32();
        pde.environment_size = reader.ReadUInt32();
        pde.driver_path_size = reader.ReadUInt32();
        pde.data_file_size = reader.ReadUInt32();
        pde.config_file_size = reader.ReadUInt32();
        pde.help_file_size = reader.ReadUInt32();
        pde.dependent_files_size = reader.ReadUInt32();
        pde.monitor_name_size = reader.ReadUInt32();
        pde.default_data_size = reader.ReadUInt32();
        pde.previous_names_size = reader.ReadUInt32();
        pde.mfg_name_size = reader.ReadUInt32();
        pde.oem_url_size = reader.ReadUInt32();
        pde.hardware_id_size = reader.ReadUInt32();

        pde.provider_size = reader.ReadUInt32();
        pde.version = reader.ReadUInt32();
        // The high part is stored before the low part, so the read order here must not be swapped.
        pde.driver_date.dwHighDateTime = reader.ReadInt32();
        pde.driver_date.dwLowDateTime = reader.ReadInt32();
        pde.driver_version = reader.ReadUInt64();

        Logger.Debug("(PrinterDriverEntry) Reading strings.");

        // Strings must be read in exactly the order of their size fields; each size is a byte
        // count checked against the remaining data.
        pde.name = GetString(stream, pde.name_size);
        pde.environment = GetString(stream, pde.environment_size);
        pde.driver_path = GetString(stream, pde.driver_path_size);
        pde.data_file = GetString(stream, pde.data_file_size);
        pde.config_file = GetString(stream, pde.config_file_size);
        pde.help_file = GetString(stream, pde.help_file_size);
        pde.dependent_files = GetString(stream, pde.dependent_files_size);
        pde.monitor_name = GetString(stream, pde.monitor_name_size);
        pde.default_data = GetString(stream, pde.default_data_size);
        pde.previous_names = GetString(stream, pde.previous_names_size);
        pde.mfg_name = GetString(stream, pde.mfg_name_size);
        pde.oem_url = GetString(stream, pde.oem_url_size);
        pde.hardware_id = GetString(stream, pde.hardware_id_size);
        pde.provider = GetString(stream, pde.provider_size);

        // Printer entries can appear before any map entry, so the source root is taken from
        // _filePath here if it is still empty.
        GetCurrentFileRedirPath();

        // Without a root the entry is returned with its recorded paths unchanged. Only the driver,
        // data, config and help file paths and the dependent files are rewritten; the monitor
        // name, environment and other strings are kept as read.
        if (string.IsNullOrEmpty(_sourceMatch))
        {
            Logger.Error("Could not determine current CAP redirect path. Unable to fix printer driver path information.");
            return pde;
        }

        //Fix all path information so the print driver can be loaded
        pde.driver_path = VirtualFsEntry.GetRedirectPath(_sourceMatch, pde.driver_path);
        pde.data_file = VirtualFsEntry.GetRedirectPath(_sourceMatch, pde.data_file);
        pde.config_file = VirtualFsEntry.GetRedirectPath(_sourceMatch, pde.config_file);
        pde.help_file = VirtualFsEntry.GetRedirectPath(_sourceMatch, pde.help_file);
        
        // dependent_files is a multi-string. It is split into its items, each item is redirected
        // separately, and the results are joined back into one multi-string.
        string[] dependentFiles = VirtualRegValue.ToMultiString(pde.dependent_files.GetBytes());
        List<string> fixedDependentFiles = new List<string>();
        foreach (string f in dependentFiles)
        {
            string fixedDepFile = VirtualFsEntry.GetRedirectPath(_sourceMatch, f);
            fixedDependentFiles.Add(fixedDepFile);
        }

        string newMultiString = VirtualRegManager.StringArrayToMultiString(fixedDependentFiles);
        pde.dependent_files = newMultiString;
        return pde;
    }
    /// <summary>
    /// Entry layout: two presence flags and eleven string sizes (all UInt32), then eight UInt64
    /// values. The eleven strings come next, then a fixed port block, then an optional ACL header
    /// and an optional DEVMODE. After reading, the print processor and port monitor paths are
    /// rewritten under the CAP's current root.
    /// </summary>
    public PrinterEntry GetPrinterEntry(Stream stream, CapFileStream.EntryHeader entryHeader)
    {
        PrinterEntry pe = new PrinterEntry();
        BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);

        Logger.Debug("(PrinterEntry) Reading numeric values.");
        // dacl_present and devmode_present decide whether the ACL and DEVMODE blocks near the end
        // of the entry are read at all.
        pe.dacl_present = reader.ReadUInt32();
        pe.devmode_present = reader.ReadUInt32();
        pe.server_name_size = reader.ReadUInt32();
        pe.printer_name_size = reader.ReadUInt32();
        pe.share_name_size = reader.ReadUInt32();
        pe.port_name_size = reader.ReadUInt32();
        pe.driver_name_size = reader.ReadUInt32();
        pe.comment_size = reader.ReadUInt32();
        pe.location_size = reader.ReadUInt32();
        pe.sep_file_size = reader.ReadUInt32();
        pe.print_processor_size = reader.ReadUInt32();
        pe.data_type_size = reader.ReadUInt32();
        pe.parameters_size = reader.ReadUInt32();
        pe.attributes = reader.ReadUInt64();
        pe.priority = reader.ReadUInt64();
        pe.default_priority = reader.ReadUInt64();
        pe.start_time = reader.ReadUInt64();
        pe.until_time = reader.ReadUInt64();
        pe.status = reader.ReadUInt64();
        pe.jobs = reader.ReadUInt64();
        pe.average_ppm = reader.ReadUInt64();

        Logger.Debug("(PrinterEntry) Reading string values.");

        pe.server_name = GetString(stream, pe.server_name_size);
        pe.printer_name = GetString(stream, pe.printer_name_size);
        pe.share_name = GetString(stream, pe.share_name_size);
        pe.port_name = GetString(stream, pe.port_name_size);
        pe.driver_name = GetString(stream, pe.driver_name_size);
        pe.comment = GetString(stream, pe.comment_size);
        pe.location = GetString(stream, pe.location_size);
        pe.sep_file = GetString(stream, pe.sep_file_size);
        pe.print_processor = GetString(stream, pe.print_processor_size);
        pe.data_type = GetString(stream, pe.data_type_size);
        pe.parameters = GetString(stream, pe.parameters_size);

        Logger.Debug("(PrinterEntry) Reading printer port information.");

        // The port block holds five fixed 256-byte UTF-16 fields of 128 characters each, followed
        // by a UInt32 port type.
        byte[] buffer = reader.ReadBytes(256);
        pe.port.port_name = Encoding.Unicode.GetString(buffer);
        // TrimEnd removes only trailing nulls, while the other four port fields below are cut at
        // the first null. Text after an embedded null therefore survives only in port_name.
        pe.port.port_name = pe.port.port_name.TrimEnd('\0');
        buffer = reader.ReadBytes(256);
        pe.port.monitor_name = Encoding.Unicode.GetString(buffer);
        int nullIndex = pe.port.monitor_name.IndexOf('\0');
        if (nullIndex != -1)
        {
            pe.port.monitor_name = pe.port.monitor_name.Substring(0, nullIndex);
        }

        buffer = reader.ReadBytes(256);
        pe.port.monitor_environemnt = Encoding.Unicode.GetString(buffer);
        nullIndex = pe.port.monitor_environemnt.IndexOf('\0');
        if (nullIndex != -1)
        {
            pe.port.monitor_environemnt = pe.port.monitor_environemnt.Substring(0, nullIndex);
        }

        buffer = reader.ReadBytes(256);
        pe.port.monitor_dll = Encoding.Unicode.GetString(buffer);
        nullIndex = pe.port.monitor_dll.IndexOf('\0');
        if (nullIndex != -1)
        {
            pe.port.monitor_dll = pe.port.monitor_dll.Substring(0, nullIndex);
        }

        buffer = reader.ReadBytes(256);
        pe.port.description = Encoding.Unicode.GetString(buffer);
        nullIndex = pe.port.description.IndexOf('\0');
        if (nullIndex != -1)
        {
            pe.port.description = pe.port.description.Substring(0, nullIndex);
        }

        // port_type closes the port block, which totals 1284 bytes (5 × 256 + 4).
        pe.port.port_type = reader.ReadUInt32();


        // Only the value 1 triggers the read. Just the 8-byte ACL header is read (revision, Sbz1,
        // size, ACE count, Sbz2); no ACEs follow it in this layout.
        if (pe.dacl_present == 1)
        {
            Logger.Debug("(PrinterEntry) Reading printer ACL information.");
            //Read printer ACL
            pe.dacl.AclRevision = reader.ReadByte();
            pe.dacl.Sbz1 = reader.ReadByte();
            pe.dacl.AclSize = reader.ReadUInt16();
            pe.dacl.AceCount = reader.ReadUInt16();
            pe.dacl.Sbz2 = reader.ReadUInt16();
        }

        // As with the ACL, only the value 1 means a DEVMODE block follows.
        if (pe.devmode_present == 1)
        {
            Logger.Debug("(PrinterEntry) Reading printer DEVMODE information.");
            //Read printer dev mode
            buffer = reader.ReadBytes(64);
            // The 64-byte field holds 32 UTF-16 characters; only trailing nulls are trimmed.
            pe.dev_mode.dmDeviceName = Encoding.Unicode.GetString(buffer);
            pe.dev_mode.dmDeviceName = pe.dev_mode.dmDeviceName.TrimEnd('\0');
            pe.dev_mode.dmSpecVersion = reader.ReadInt16();
            pe.dev_mode.dmDriverVersion = reader.ReadInt16();
            pe.dev_mode.dmSize = reader.ReadInt16();
            pe.dev_mode.dmDriverExtra = reader.ReadInt16();
            pe.dev_mode.dmFields = (CapFileStream.DM)reader.ReadInt32();
            pe.dev_mode.dmOrientation = reader.ReadInt16();
            pe.dev_mode.dmPaperSize = reader.ReadInt16();
            pe.dev_mode.dmPaperLength = reader.ReadInt16();
            pe.dev_mode.dmPaperWidth = reader.ReadInt16();
            pe.dev_mode.dmScale = reader.ReadInt16();
            pe.dev_mode.dmCopies = reader.ReadInt16();
            pe.dev_mode.dmDefaultSource = reader.ReadInt16();
            pe.dev_mode.dmPrintQuality = reader.ReadInt16();
            pe.dev_mode.dmPosition.x = reader.ReadInt32();
            pe.dev_mode.dmPosition.y = reader.ReadInt32();
            pe.dev_mode.dmDisplayOrientation = reader.ReadInt32();
            pe.dev_mode.dmDisplayFixedOutput = reader.ReadInt32();
            pe.dev_mode.dmColor = reader.ReadInt16();
            pe.dev_mode.dmDuplex = reader.ReadInt16();
            pe.dev_mode.dmYResolution = reader.ReadInt16();
            pe.dev_mode.dmTTOption = reader.ReadInt16();
            pe.dev_mode.dmCollate = reader.ReadInt16();
            // The form name has the same 64-byte, 32-character layout as the device name.
            buffer = reader.ReadBytes(64);
            pe.dev_mode.dmFormName = Encoding.Unicode.GetString(buffer);
            pe.dev_mode.dmFormName = pe.dev_mode.dmFormName.TrimEnd('\0');
            pe.dev_mode.dmLogPixels = reader.ReadInt16();
            pe.dev_mode.dmBitsPerPel = reader.ReadInt32();
            pe.dev_mode.dmPelsWidth = reader.ReadInt32();
            pe.dev_mode.dmPelsHeight = reader.ReadInt32();
            pe.dev_mode.dmDisplayFlags = reader.ReadInt32();
            pe.dev_mode.dmNup = reader.ReadInt32();
            pe.dev_mode.dmDisplayFrequency = reader.ReadInt32();
        }

        // Same lazy root lookup as for printer drivers, for printer entries that come before any
        // map entry.
        GetCurrentFileRedirPath();

        if (string.IsNullOrEmpty(_sourceMatch))
        {
            Logger.Warn($"Unable to determine current redirect path for CAP: {_filePath}. Print processor / port monitor may not be functional if the printer doesn't use system default ones.");
            return pe;
        }
        
        // The processor directory is looked up from the port's monitor environment and then mapped
        // under the CAP root.
        string procDir = PrinterUtil.GetProcessorDirectory(pe.port.monitor_environemnt);
        Logger.Debug($"Got print processor directory: {procDir}. Determining full redirect path based on: {_sourceMatch}.");
        procDir = VirtualFsEntry.GetRedirectPath(_sourceMatch, procDir);
        // print_processor changes from a name to a DLL path. For example, "winprint" becomes the
        // redirected directory combined with "winprint.dll".
        pe.print_processor = Path.Combine(procDir, pe.print_processor + ".dll");
        
        // A bare DLL name is first placed in the system directory and then redirected. For
        // example, "x.dll" becomes the system directory plus "\x.dll", mapped under the CAP root;
        // a rooted path is redirected as it stands.
        pe.port.monitor_dll = VirtualFsEntry.GetRedirectPath(_sourceMatch, Path.IsPathRooted(pe.port.monitor_dll) ? pe.port.monitor_dll : Environment.SystemDirectory + @"\" + pe.port.monitor_dll);
        
        Logger.Debug("Returning read printer entry.");
        return pe;
    }
    /// <summary>
    /// Entry layout: operation, data_type, key_name_size and value_name_size as UInt32 values, then
    /// the value name and key name strings, a UInt64 data size and the raw data. String values gain
    /// a two-byte null terminator.
    /// </summary>
    public RegistryEntry GetRegistryEntry(Stream stream, CapFileStream.EntryHeader header)
    {
        RegistryEntry re = new RegistryEntry();
        BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
        re.operation = reader.ReadUInt32();

        // Operations above 4 produce a placeholder entry with operation 0 and a key_name_size of
        // 10 ("ERROR" is five UTF-16 characters). The stream is left just past the operation
        // field.
        if (re.operation > 4)
        {
            return new RegistryEntry
            {
                data = Array.Empty<byte>(),
                data_size = 0,
                value_name = "ERROR",
                key_name = "ERROR",
                key_name_size = 10,
                operation = 0
            };
        }
        
        re.data_type = reader.ReadUInt32();
        re.key_name_size = reader.ReadUInt32();
        re.value_name_size = reader.ReadUInt32();

        // The value name precedes the key name in the data, although its size field comes after
        // the key's.
        re.value_name = GetString(stream, re.value_name_size);
        re.key_name = GetString(stream, re.key_name_size);

        // data_size is a UInt64; EnsureAvailable bounds it by the bytes left, so the int cast in
        // the read below cannot exceed the stream length.
        re.data_size = reader.ReadUInt64();

        EnsureAvailable(stream, re.data_size);
        re.data = new byte[re.data_size];
        stream.Read(re.data, 0, (int)re.data_size);

        // REG_SZ and REG_EXPAND_SZ always gain two zero bytes; REG_MULTI_SZ does only when empty.
        // For example, data_size 8 becomes 10 with original_data_size 8, and an empty multi-string
        // becomes two zero bytes. original_data_size is set only in this branch.
        if (re.data_type == VirtualRegValue.REG_SZ || re.data_type == VirtualRegValue.REG_EXPAND_SZ ||
            (re.data_type == VirtualRegValue.REG_MULTI_SZ && re.data_size == 0))
        {
            //Grow the data buffer to have the null at the end (important to do because some VB6 apps rely on the null at end for proper functionality)
            Array.Resize(ref re.data, (int)re.data_size + 2);
            re.original_data_size = re.data_size;
            re.data_size += 2;
        }

        return re;
    }

    /// <summary>
    /// Entry layout: service_type, start_type and error_control, then seven UInt32 string sizes.
    /// The strings follow in order: name, display name, binary path, load order group,
    /// dependencies, start name and password. A security descriptor in SDDL form may be embedded in
    /// the display name between "[[" and "]]".
    /// </summary>
    public ServiceEntry GetServiceEntry(Stream stream, CapFileStream.EntryHeader entryHeader)
    {
        ServiceEntry se = new ServiceEntry();
        BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);

        se.service_type = reader.ReadUInt32();
        se.start_type = reader.ReadUInt32();
        se.error_control = reader.ReadUInt32();
        se.service_name_size = reader.ReadUInt32();
        se.display_name_size = reader.ReadUInt32();
        se.binary_path_size = reader.ReadUInt32();
        se.load_order_group_size = reader.ReadUInt32();
        se.dependencies_size = reader.ReadUInt32();
        se.service_start_name_size = reader.ReadUInt32();
        se.password_size = reader.ReadUInt32();

        se.service_name = GetString(stream, se.service_name_size);
        se.display_name = GetString(stream, se.display_name_size);

        se.binary_path = GetString(stream, se.binary_path_size);
        se.load_order_group = GetString(stream, se.load_order_group_size);

        // The dependencies are read as raw bytes and parsed as REG_MULTI_SZ, so the individual
        // names can be logged and rejoined.
        EnsureAvailable(stream, se.dependencies_size);
        byte[] buffer = new byte[se.dependencies_size];
        reader.Read(buffer, 0, buffer.Length);
        string[] dependencies = VirtualRegValue.GetValueFromByteArray(VirtualRegValue.REG_MULTI_SZ, buffer) as string[];
        if (dependencies != null)
        {
            foreach (string d in dependencies)
            {
                Logger.Debug($"Found service dependency: {d}");
            }

            // If the parse does not yield a string array, se.dependencies is left as the entry's
            // default.
            se.dependencies = VirtualRegManager.StringArrayToMultiString(dependencies);
        }

        se.service_start_name = GetString(stream, se.service_start_name_size);
        se.password = GetString(stream, se.password_size);

        Logger.Debug($"Read display name (before processing): {se.display_name} and binary path: {se.binary_path}.");
        // A display name without "[[" carries no SDDL and is kept as it is.
        if (!se.display_name.Contains("[["))
        {
            ServiceUtil.LogServiceEntry(se);
            return se;
        }

        //We have SDDL embedded in the display name
        if (se.display_name.StartsWith("[[") && se.display_name.EndsWith("]]"))
        {
            //We have no display name, only the SDDL
            Logger.Debug($"Empty display name (only SDDL) present. Setting SDDL to be: {se.display_name}.");
            // The whole display name is the descriptor. For example, "[[D:(A;;GA;;;SY)]]" gives
            // the SDDL "D:(A;;GA;;;SY)" and an empty display name.
            se.service_security_sddl = se.display_name.TrimStart('[').TrimEnd(']');
            se.display_name = "";
        }
        else
        {
            //We have a display name AND SDDL
            List<string> split = se.display_name.Split(new string[] { "[[" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.TrimEnd(']')).ToList();
            // Splitting "Svc[[D:(A;;GA;;;SY)]]" on "[[" and trimming trailing ']' gives "Svc" and
            // the SDDL. A name like "[[D:X" yields only one part, so it is logged and returned
            // unchanged.
            if (split.Count < 2)
            {
                Logger.Debug($"Unexpectedly couldn't find display name and SDDL in: {se.display_name}.");
                ServiceUtil.LogServiceEntry(se);
                return se;
            }

            se.display_name = split[0];
            se.service_security_sddl = split[1];
        }

        //Display full SDDL entry in logs
        Logger.Debug($"Read : {se.service_name} from CAP after processing SDDL.");
        ServiceUtil.LogServiceEntry(se);
        return se;
    }

    /// <summary>
    /// Reads stringSize bytes from the current position and converts them with
    /// StringUtil.StringFromBytes. The size check runs first, so an oversized length fails as
    /// CapException.
    /// </summary>
    protected string GetString(Stream stream, uint stringSize)
    {
        EnsureAvailable(stream, stringSize);
        byte[] buffer = new byte[stringSize];
        stream.Read(buffer, 0, buffer.Length);
        return StringUtil.StringFromBytes(buffer);
    }

    /// <summary>
    /// Runs before each length-driven buffer is allocated, so a corrupt size fails as CapException
    /// instead of causing a huge allocation or a short read. The remaining count is clamped to 0
    /// when the position is past the end. Example: length 100, position 90 and size 16 gives a
    /// throw, since 16 &gt; 10.
    /// </summary>
    private static void EnsureAvailable(Stream stream, ulong size)
    {
        long remaining = Math.Max(0L, stream.Length - stream.Position);
        if (size > (ulong)remaining)
        {
            throw new CapException($"CAP data size {size} exceeds the remaining {remaining} bytes of the file.");
        }
    }

    /// <summary>
    /// Fills _sourceMatch from _filePath only when it is still empty. If the path holds no CAP root
    /// it stays empty, and callers check for that.
    /// </summary>
    private void GetCurrentFileRedirPath()
    {
        if (string.IsNullOrEmpty(_sourceMatch))
        {
            var sourceMatch = CapRegex.Match(_filePath);
            if (sourceMatch.Success)
            {
                _sourceMatch = sourceMatch.Value;
            }
        }
    }
    
    /// <summary>
    /// Returns the whole file as a MemoryStream, or throws CapException. Errors that exhaust the
    /// retries are wrapped with the file path, and a null buffer becomes CapException directly.
    /// </summary>
    protected Stream TryGetFileStream()
    {
        // DirectoryNotFoundException and FileNotFoundException derive from IOException, so they
        // are already covered by the first handler. The delays are min(attempt, 3) seconds: 1, 2,
        // then 3 for each later retry, about 27 seconds over 10 retries.
        var retryPolicy = Policy
            .Handle<IOException>()
            .Or<UnauthorizedAccessException>()
            .Or<DirectoryNotFoundException>()
            .Or<FileNotFoundException>()
            .WaitAndRetry(
                retryCount: 10,
                sleepDurationProvider: retryAttempt => TimeSpan.FromSeconds(Math.Min(retryAttempt, 3)),
                onRetry: (outcome, timeSpan, retryCount, context) =>
                {
                    Logger.Error($"Error reading CAP file: {_filePath}: {outcome?.Message}. " +
                                 $"Waiting {timeSpan.TotalSeconds} seconds before retry {retryCount}/10.");
                });

        try
        {
            // GetFileBuffer returns null for non-I/O failures; no exception is thrown then, so no
            // retry happens and the null is turned into CapException.
            var capBuffer = retryPolicy.Execute(GetFileBuffer);
            return new MemoryStream(capBuffer ?? throw new CapException("Unable to read CAP file after 10 retries."));
        }
        catch (Exception ex) when (ex is not CapException)
        {
            // The when filter lets a CapException pass through unchanged, so it is not wrapped
            // twice.
            throw new CapException($"Failed to read CAP file: {_filePath}", ex);
        }
    }
}

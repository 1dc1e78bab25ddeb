/*
 * Defines the on-disk layout of capture (.cap) and compressed (.opt) files, plus a read-only
 * FileStream that checks and navigates them. A CAP file starts with a CapHeader and holds entry
 * records. It ends with a CapFooter whose DirectoryOffset points at a run of EntryHeader records,
 * which stops at one with Offset 0 or at end of file. An OPT file is an OptHeader followed by LZ4
 * blocks, each behind an OptBlockHeader; DecompressOpt expands these into a file the reader then
 * opens as a CAP file. Every header is read by copying Marshal.SizeOf(T) bytes and converting them
 * with GetStruct, so the field order and types of these structs fix the byte layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using ZetaLongPaths;
using Win32FindFile = VirtFsService.Util.Native.Win32FindFile;

namespace VirtFsService.CapSupport
{
    /// <summary>
    /// Every constructor opens the file read-only. All but the optFile path read the CapHeader
    /// first, leaving the position at 16, the marshaled size of CapHeader.
    /// </summary>
    public class CapFileStream : FileStream
    {
        public static readonly string CapFileName = "appinstall.cap";
        /// <summary>
        /// Constructors compare CapHeader.Magic, the first eight bytes of the file, with this value
        /// and throw CapException on a mismatch.
        /// </summary>
        public static readonly ulong CapMagic = 14971420243946611UL;
        /// <summary>
        /// Magic for OptHeader; the constructors don't check it, because OPT streams are opened
        /// with optFile set.
        /// </summary>
        public static readonly ulong OptMagic = 16097320150789235UL;
        public static readonly int CurrentVersion = 1;

        /// <summary>
        /// Represents a capture file header.
        /// This header can be found at the beginning of a .cap file
        /// All capture entries start after this header.  At the end
        /// of the file, a directory is written keeping track of where
        /// in the file certain entries are.
        /// </summary>
         public struct CapHeader
        {
            // Magic number for verification (8-byte)
            public ulong Magic;
            // Version number (4-byte)
            public uint Version;
            // Compression method applied to the data
            public uint CompressionType;
        }

        /// <summary>
        /// Marshals to 24 bytes: Magic at 0, InputSize at 8, Version at 16 and CompressionType at
        /// 20. DecompressOpt reads it only to step past it.
        /// </summary>
        public struct OptHeader
        {
            public ulong Magic; // Magic number for verification
            public ulong InputSize;
            public uint Version; // Version number
            public uint CompressionType; // Compression method applied to the data
        }

        /// <summary>
        /// Eight bytes before each compressed block. A header with either size zero ends
        /// DecompressOpt's loop, and so does end of file, because a short read leaves the freshly
        /// allocated zeroed buffer unchanged.
        /// </summary>
        public struct OptBlockHeader
        {
            public uint CompressedSize;
            public uint UncompressedSize;
        }

        /// <summary>
        /// Marshals to 32 bytes because Metadatasize is padded to 8 before DirectoryOffset;
        /// GetDirectory seeks 32 bytes back from the end to read it.
        /// </summary>
        public struct CapFooter
        {
            // Magic number for the capture metadata (8-byte)
            public ulong MetadataMagic;

            // Size of extra capture metadata (4-byte)
            public int Metadatasize;

            // Offset of directory
            public ulong DirectoryOffset;

            // Number of operations
            public ulong OperationCount;
        }

        public enum CompressionKind
        {
            Lzo = 1,
            None = 0
        }

        public enum OptCompressionKind
        {
            None,
            Lz4
        }

        /// <summary>
        /// Each directory record marshals to 24 bytes, with EntryType padded to 8. Readers start
        /// parsing Marshal.SizeOf(EntryHeader) bytes past Offset, and a record whose Offset is 0
        /// ends the directory.
        /// </summary>
        public struct EntryHeader
        {
            public uint EntryType; // type of entry (registry, file, etc)
            public ulong DataSize; // size of data
            public ulong Offset;   // offset of entry from beginning of file
        }

        // The entry type numbers the writer puts in each entry header (the order of EntryKind).
        public enum EntryType : uint
        {
            EntryType_Registry,
            EntryType_Mapping,
            EntryType_Com,
            EntryType_Fork,
            EntryType_Service,
            EntryType_PrinterDriver,
            EntryType_PrinterPort,
            EntryType_Printer
        }

        /// <summary>
        /// GetEntries casts EntryHeader.EntryType to this enum and shows the member name, so the
        /// member order fixes the numbers 0 to 7.
        /// </summary>
        public enum EntryKind
        {
            Registry,
            Map,
            Com,
            Fork,
            Service,
            PrinterDriver,
            PrinterPort,
            Printer
        };

        /// <summary>
        /// Several names share a value: QwordLittleend and Qword are both 11, and DwordLittlened
        /// and Dword are both 4. Enum.ToString may therefore print either name for those numbers.
        /// </summary>
        public enum RegKind
        {
            None = 0, // Unknown format
            Dword = 4, // 32-bit Integer
            Qword = 11, // 64-bit Integer
            Binary = 3, // Raw bytes
            String = 1, // Zero-terminated Unicode string
            MultiString = 7, // Multiple zero-terminated Unicode strings (terminated by two zeroes)
            // although .NET returns an array of strings instead of a 
            // Unicode multi-string

            QwordLittleend = 11, // Same as REG_QWORD
            DwordLittlened = 4, // Same as REG_DWORD
            DwordBigend = 5, // Big-endian 32-bit Integer (not supported by Windows)
            ExpandSz = 2, // Unexpanded Unicode string containing environment variable symbols
            Link = 6, // Symbolic Link (Unicode)
        }

        // The registry value type cs_cap's Cap compares with.
        public static class RegFlag
        {
            public enum reg_type : uint
            {
                REG_SZ = 1
            }
        }

        /// <summary>
        /// Numbered 0 to 4; GetRegistryEntry treats any operation above 4 as invalid, and
        /// GetEntries prints the member name.
        /// </summary>
        public enum RegOperationKind
        {
            Create,
            SetValue,
            DeleteKey,
            DeleteKeyValue,
            SetKeySecurity
        }

        /// <summary>
        /// Sizes are byte counts. GetRegistryEntry reads the four uints, then value_name and
        /// key_name, then data_size and data, so the struct is filled field by field rather than
        /// marshaled whole.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct RegistryEntry
        {
            public uint operation; // Create, Open, Delete, etc
            public uint data_type; // Listed in enum above
            public uint key_name_size; // Length of subkey path, for example HKLM\\Software\\Adobe
            public uint value_name_size; // Length of value name string
            [MarshalAs(UnmanagedType.LPWStr)]
            public string value_name; // Name of Registry Value
            [MarshalAs(UnmanagedType.LPWStr)]
            public string key_name; // Name of Registry Key
            // If there are more strings, they follow in the 
            // order of key_name_size, value_name_size as above
            public ulong data_size; // Size of data after the strings, may be 0
            // Set where the data was rewritten; the writer then writes this size instead.
            public ulong? original_data_size;
            // If there a data, it is of size data_size and is directly
            // written after this structure.
            public byte[] data;
        }

        public enum MapKind : int
        {
            File = 0,
            Directory = 1,
        }

        /// <summary>
        /// Counts up from None = 0, so Soft is 1, Hard 2, Shortcut 3 and Copy 4. GetEntries casts
        /// link_kind to it for display, and an unlisted number prints as digits.
        /// </summary>
        public enum LinkKind : int
        {
            None = 0,
            Soft,
            Hard,
            Shortcut,
            Copy
        }

        /// <summary>
        /// GetMapEntry reads link_kind, kind and target_size, then the target bytes, then
        /// orig_path_size and the original path, so orig_path_size follows the target string in the
        /// file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MapEntry
        {
            public uint link_kind;   // Describes the type of the link
            public uint kind;        // Directory vs standard file
            public uint target_size; // Size of the target path

            [MarshalAs(UnmanagedType.LPWStr)]
            public string target_path;  // String path of target file
            public uint orig_path_size; // Size of the far path

            [MarshalAs(UnmanagedType.LPWStr)]
            public string orig_path;    // String path of original source

            // PelteTia's tree links (the original path and its parent); not written to the file.
            public string Id { get; set; }
            public string ParentId { get; set; }
        }

        /// <summary>
        /// The reader has no parser that fills this struct; GetEntries records fork entries without
        /// reading their bodies.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ForkEntry
        {
            public uint ChildPid;
            public uint ChildNameSize;
            
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ChildName;
        }

        /// <summary>
        /// Like ForkEntry, not filled by the reader; com entries are listed without parsing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ComEntry
        {
            public uint CommandSize;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Command;
        }

        /// <summary>
        /// Each *_size is the byte length of the string of the same name; GetServiceEntry reads all
        /// ten uints before any string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ServiceEntry
        {
            public uint service_type;
            public uint start_type;
            public uint error_control;
            public uint service_name_size;
            public uint display_name_size;
            public uint binary_path_size;
            public uint load_order_group_size;
            public uint dependencies_size;
            public uint service_start_name_size;
            public uint password_size;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string service_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string display_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string binary_path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string load_order_group;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string dependencies;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string service_start_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string password;
            // Written after the display name as "[[sddl]]"; the record has no field of its own.
            public string service_security_sddl;

            /// <summary>
            /// Returning this from a struct member yields a copy of the value; the string fields
            /// refer to the same immutable string objects.
            /// </summary>
            public ServiceEntry Clone() => this;
        }

        /// <summary>
        /// GetPrinterEntry fills only part of this struct. dacl_present and devmode_present are
        /// read, but no dacl or dev_mode bytes are read after them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PrinterEntry
        {
            // Various sizes for the string fields that follow
            public uint dacl_present;
            public uint devmode_present;

            public uint server_name_size;
            public uint printer_name_size;
            public uint share_name_size;
            public uint port_name_size;
            public uint driver_name_size;
            public uint comment_size;
            public uint location_size;
            public uint sep_file_size;
            public uint print_processor_size;
            public uint data_type_size;
            public uint parameters_size;

            // DWORDs
            public ulong attributes;
            public ulong priority;
            public ulong default_priority;
            public ulong start_time;
            public ulong until_time;
            public ulong status;
            /// <summary>
            /// GetPrinterEntry does not read this field, so it keeps 0 after parsing.
            /// </summary>
            public ulong jobs;
            public ulong average_ppm;

            // Strings representing the printer name, share name, etc.
            [MarshalAs(UnmanagedType.LPWStr)]
            public string server_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string printer_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string share_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string port_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string driver_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string comment;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string location;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string sep_file;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string print_processor;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string data_type;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string parameters;

            // Structures
            public PrinterPortEntry port;
            public Acl dacl;
            public DEVMODE dev_mode;
        }

        /// <summary>
        /// GetEntries has no case for PrinterDriver entries, so the reader leaves this struct
        /// unfilled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PrinterDriverEntry
        {
            public uint name_size;
            public uint environment_size;
            public uint driver_path_size;
            public uint data_file_size;
            public uint config_file_size;
            public uint help_file_size;
            public uint dependent_files_size;
            public uint monitor_name_size;
            public uint default_data_size;
            public uint previous_names_size;
            public uint mfg_name_size;
            public uint oem_url_size;
            public uint hardware_id_size;
            public uint provider_size;
            public uint version;
            public Win32FindFile.FILETIME driver_date;
            public ulong driver_version;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string name;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string environment;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string driver_path;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string data_file;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string config_file;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string help_file;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string dependent_files;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string monitor_name;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string default_data;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string previous_names;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string mfg_name;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string oem_url;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string hardware_id;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string provider;
        }

        // Fixed-length strings
        protected const int PrinterBufSize = 128; 
        
        /// <summary>
        /// With ByValTStr and CharSet.Unicode, each of the five names is an inline buffer of
        /// PrinterBufSize (128) UTF-16 characters, including the terminating null, which is 256
        /// bytes. The marshaled struct is therefore 5 times 256 plus 4, or 1284 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PrinterPortEntry
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string port_name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string monitor_name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string monitor_environemnt;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string monitor_dll;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PrinterBufSize)]
            public string description;
            public uint port_type;
        }

        /// <summary>
        /// Eight bytes in the order of the Windows ACL header: revision, reserved byte Sbz1, total
        /// size, ACE count and reserved word Sbz2.
        /// </summary>
        public struct Acl
        {
            public byte AclRevision;
            public byte Sbz1;
            public ushort AclSize;
            public ushort AceCount;
            public ushort Sbz2;
        }

        /// <summary>
        /// Two 32-bit coordinates. In DEVMODE it overlays dmOrientation through dmPaperWidth at
        /// offsets 76 to 83.
        /// </summary>
        public struct POINTL
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Bit flags for DEVMODE.dmFields, which marks the members that hold valid values; they
        /// combine with |, e.g. Orientation | Copies is 0x101.
        /// </summary>
        [Flags]
        public enum DM
        {
            NonePresent = 0, // no DEVMODE was read
            Orientation = 0x1,
            PaperSize = 0x2,
            PaperLength = 0x4,
            PaperWidth = 0x8,
            Scale = 0x10,
            Position = 0x00000020,
            NUP = 0x00000040,
            DisplayOrientation = 0x00000080,
            Copies = 0x00000100,
            DefaultSource = 0x00000200,
            PrintQuality = 0x00000400,
            Color = 0x00000800,
            Duplex = 0x00001000,
            YResolution = 0x00002000,
            TTOption = 0x00004000,
            Collate = 0x00008000,
            FormName = 0x00010000,
            LogPixels = 0x00020000,
            BitsPerPixel = 0x00040000,
            PelsWidth = 0x00080000,
            PelsHeight = 0x00100000,
            DisplayFlags = 0x00200000,
            DisplayFrequency = 0x00400000,
            ICMMethod = 0x00800000,
            ICMIntent = 0x01000000,
            MediaType = 0x02000000,
            DitherType = 0x04000000,
            PanningWidth = 0x08000000,
            PanningHeight = 0x10000000,
            DisplayFixedOutput = 0x20000000
        } ;

        /// <summary>
        /// Explicit offsets reproduce a C union. dmPosition, dmDisplayOrientation and
        /// dmDisplayFixedOutput share bytes 76 to 91 with the printer fields, and dmDisplayFlags
        /// shares offset 180 with dmNup, so writing one member of a pair changes the other.
        /// dmDeviceName takes 64 bytes, 32 UTF-16 characters, which is why dmSpecVersion starts at
        /// 64.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, CharSet = CharSet.Unicode)]
        public struct DEVMODE
        {
            public const int CCHDEVICENAME = 32;
            public const int CCHFORMNAME = 32;

            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;

            [FieldOffset(64)]
            public short dmSpecVersion;
            [FieldOffset(66)]
            public short dmDriverVersion;
            [FieldOffset(68)]
            public short dmSize;
            [FieldOffset(70)]
            public short dmDriverExtra;
            [FieldOffset(72)]
            public DM dmFields;

            [FieldOffset(76)]
            public short dmOrientation;
            [FieldOffset(78)]
            public short dmPaperSize;
            [FieldOffset(80)]
            public short dmPaperLength;
            [FieldOffset(82)]
            public short dmPaperWidth;
            [FieldOffset(84)]
            public short dmScale;
            [FieldOffset(86)]
            public short dmCopies;
            [FieldOffset(88)]
            public short dmDefaultSource;
            [FieldOffset(90)]
            public short dmPrintQuality;

            [FieldOffset(76)]
            public POINTL dmPosition;
            [FieldOffset(84)]
            public int dmDisplayOrientation;
            [FieldOffset(88)]
            public int dmDisplayFixedOutput;

            [FieldOffset(92)]
            public short dmColor;
            [FieldOffset(94)]
            public short dmDuplex;
            [FieldOffset(96)]
            public short dmYResolution;
            [FieldOffset(98)]
            public short dmTTOption;
            [FieldOffset(100)]
            public short dmCollate;
            [FieldOffset(104)]
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;

            [FieldOffset(166)]
            public short dmLogPixels;
            [FieldOffset(168)]
            public int dmBitsPerPel;
            [FieldOffset(172)]
            public int dmPelsWidth;
            [FieldOffset(176)]
            public int dmPelsHeight;
            [FieldOffset(180)]
            public int dmDisplayFlags;
            [FieldOffset(180)]
            public int dmNup;
            [FieldOffset(184)]
            public int dmDisplayFrequency;
        }

        /// <summary>
        /// Set to the file name by the checking constructors and to "SafeHandle" for a handle. It
        /// stays null when optFile is true. ReadBytes puts it in its error message.
        /// </summary>
        public string CapFilePath { get; set; }

        /**
         * Functions
         * */
        public CapFileStream(string fileName) :
            base(fileName, FileMode.Open, FileAccess.Read)
        {
            if (GetHeader().Magic != CapMagic)
            {
                throw new CapException("Invalid CAP file: " + fileName);
            }
            CapFilePath = fileName;
        }

        /// <summary>
        /// Opens with FileShare.None and a buffer of 4096 times 256, 1 MiB. When optFile is true
        /// nothing is read, so the position stays at 0 as DecompressOpt requires; otherwise the
        /// CapHeader is checked as in the one-argument constructor.
        /// </summary>
        public CapFileStream(string fileName, bool optFile, bool deleteOnClose) :
            base(fileName, FileMode.Open, FileAccess.Read, FileShare.None, 4096 * 256,
                 (deleteOnClose) ? FileOptions.DeleteOnClose : FileOptions.None)
        {
            if (optFile)
                return;
            if (GetHeader().Magic != CapMagic)
            {
                throw new CapException("Invalid CAP file: " + fileName);
            }
            CapFilePath = fileName;
        }

        /// <summary>
        /// Wraps an already open handle and applies the same magic check; CapFilePath gets the
        /// fixed text "SafeHandle" since no file name is passed.
        /// </summary>
        public CapFileStream(Microsoft.Win32.SafeHandles.SafeFileHandle safeHandle, FileAccess fileAccess) :
            base(safeHandle, fileAccess)
        {
            if (GetHeader().Magic != CapMagic)
            {
                throw new CapException("Invalid CAP file read from safehandle.");
            }
            CapFilePath = "SafeHandle";
        }

        /// <summary>
        /// Raised for a bad magic and for an oversized block or entry size. IOExceptions from
        /// header and directory reads are also raised as this type, kept as InnerException. Being
        /// internal, it can be caught outside the assembly only as Exception.
        /// </summary>
        internal class CapException : Exception
        {
            public CapException(string message)
                : base(message)
            {

            }

            public CapException(string message, Exception inner)
                : base(message, inner)
            {

            }
        }

        /// <summary>
        /// Pins the buffer so its address stays fixed while PtrToStructure copies from it, then
        /// unpins it. The buffer must hold at least Marshal.SizeOf(T) bytes, which is how the reads
        /// below size it.
        /// </summary>
        public static T GetStruct<T>(byte[] buffer)
        {
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            T structure = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return structure;
        }

        // Decompress this Opt file, assuming that the CapFileStream is at position 0
        public void DecompressOpt(string targetFile)
        {
            // CreateNew throws an IOException if targetFile already exists, before any block is
            // read.
            var outStream = new System.IO.FileStream(targetFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            GetOptHeader(); // Ignore the header, it has already been parsed
            // Each pass reads an 8-byte block header; at end of file the short Read leaves the new
            // buffer zeroed, so the zero sizes end the loop just as an explicit zero header does.
            for (var block = GetOptBlockHeader();
                block.CompressedSize != 0 && block.UncompressedSize != 0;
                block = GetOptBlockHeader())
            {
                // Rejects a CompressedSize larger than the bytes left. Example: with 100 bytes
                // remaining, a CompressedSize of 120 closes the output and throws CapException.
                if (block.CompressedSize > (ulong) Math.Max(0L, Length - Position))
                {
                    outStream.Close();
                    throw new CapException("Invalid OPT block size in: " + Name);
                }
                var outBuf = new byte[block.CompressedSize];
                Read(outBuf, 0, outBuf.Length);
                // Each block is decompressed on its own by LZ4Sharp and appended in order;
                // UncompressedSize serves only in the end test.
                var outData = LZ4Sharp.LZ4.Decompress(outBuf);
                outStream.Write(outData, 0, outData.Length);
            }
            outStream.Close();
        }

        /// <summary>
        /// Reads 24 bytes from the current position, so it yields the real header only when called
        /// at position 0.
        /// </summary>
        public OptHeader GetOptHeader()
        {
            try
            {
                var buf = new byte[Marshal.SizeOf(typeof(OptHeader))];
                Read(buf, 0, buf.Length);
                return GetStruct<OptHeader>(buf);
            }
            catch (IOException ex)
            {
                throw new CapException(ex.Message, ex);
            }
        }

        public OptBlockHeader GetOptBlockHeader()
        {
            try
            {
                var buf = new byte[Marshal.SizeOf(typeof(OptBlockHeader))];
                Read(buf, 0, buf.Length);
                return GetStruct<OptBlockHeader>(buf);
            }
            catch (IOException ex)
            {
                throw new CapException(ex.Message, ex);
            }
        }
        /// <summary>
        /// Reads 16 bytes at the current position; the constructors call it before any other read,
        /// so Magic is taken from file offset 0.
        /// </summary>
        public CapHeader GetHeader()
        {
            try
            {
                byte[] buf = new byte[Marshal.SizeOf(typeof(CapHeader))];
                Read(buf, 0, buf.Length);
                return GetStruct<CapHeader>(buf);
            }
            catch (IOException ex)
            {
                throw new CapException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Seeks to the footer 32 bytes before the end, then reads 24-byte EntryHeader records from
        /// DirectoryOffset. A DirectoryOffset of 0 or past Length yields an empty list. A file
        /// shorter than 32 bytes makes the seek fail with IOException, rethrown as CapException.
        /// Example: Length 4096 puts the footer at 4064, and DirectoryOffset 3000 reads records at
        /// 3000, 3024 and so on. The stream is left after the directory, so callers must seek
        /// before reading entries.
        /// </summary>
        public List<EntryHeader> GetDirectory()
        {
            // Entries are read from the bottom up!
            var entries = new List<EntryHeader>();
            try
            {
                // Find the capture footer (at end of file)
                Seek(-Marshal.SizeOf(typeof(CapFooter)), SeekOrigin.End);
                byte[] buf = new byte[Marshal.SizeOf(typeof(CapFooter))];
                Read(buf, 0, buf.Length);
                var footer = GetStruct<CapFooter>(buf);

                // Check for an empty directory case
                if (footer.DirectoryOffset == 0 || footer.DirectoryOffset > (ulong) Length)
                    return entries;

                Seek((long)footer.DirectoryOffset, SeekOrigin.Begin);
                buf = new byte[Marshal.SizeOf(typeof(EntryHeader))];
                Read(buf, 0, buf.Length);
                var entry = GetStruct<EntryHeader>(buf);
                // The record with Offset 0 is only the terminator and is not added.
                while (entry.Offset != 0) {
                    entries.Add(entry);
                    if (Read(buf, 0, buf.Length) < buf.Length)
                        break;
                    entry = GetStruct<EntryHeader>(buf);
                }
            }
            catch (IOException ex)
            {
                throw new CapException(ex.Message, ex);
            }
            return entries;
        }
    }
}

// The cap file types the reader, writer and Cap use, joined from VirtFsService's CapSupport
// (CapFileStream, CapMetadata) into this library's namespace. The header, footer, entry header and
// printer driver structs stand in CapStructs.cs.
using System.Runtime.InteropServices;

namespace cs_cap
{
    public class CapFileStream
    {
        public static readonly string CapFileName = "appinstall.cap";
        public static readonly ulong CapMagic = 14971420243946611UL;
        public static readonly ulong OptMagic = 16097320150789235UL;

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

        public static T GetStruct<T>(byte[] buffer)
        {
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            T structure = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return structure;
        }
    }

    /// <summary>
    /// The entry types, by the number written in each entry header.
    /// </summary>
    public enum EntryType : uint
    {
        Registry = 0,
        MapFile = 1,
        Com = 2,
        Fork = 3,
        Service = 4,
        PrinterDriver = 5,
        PrinterPort = 6,
        Printer = 7
    }

    /// <summary>
    /// dacl_present and devmode_present hold 1 when the ACL or DEVMODE block follows the port block.
    /// </summary>
    public enum PrinterAclSetting : uint
    {
        Present = 1
    }

    public enum PrinterDevModeSetting : uint
    {
        Present = 1
    }

    public static class RegFlag
    {
        public enum reg_type : uint
        {
            REG_SZ = 1
        }
    }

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
        public ulong data_size; // Size of data after the strings, may be 0
        public byte[] data;
        // The size stored in the file when the reader padded data with a terminator; the writer
        // writes this many bytes when it is set.
        public ulong? original_data_size;
    }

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
    }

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
        // Carried in the file inside the display name as "name[[sddl]]".
        [MarshalAs(UnmanagedType.LPWStr)]
        public string service_security_sddl;

        // A struct is copied on assignment, so the copy is the clone.
        public ServiceEntry Clone() => this;
    }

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

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PrinterPortEntry
    {
        // Fixed-length strings, in characters
        public const int PrinterBufSize = 128;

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

    [Flags]
    public enum DM
    {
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
    }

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
    /// Metadata written as UTF-16 JSON before the cap footer.
    /// </summary>
    public class CapMetadata
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public List<DependentCapDescriptor> DependentCaps { get; set; } = new List<DependentCapDescriptor>();
    }

    public class DependentCapDescriptor
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Priority { get; set; }
    }
}

using System;
using System.Runtime.InteropServices;

namespace VirtFsService.CapSupport
{
    /// <summary>
    /// The printer structures a CAP file holds (this program writes CAP files only, so the reading
    /// stream of the service is not part of it).
    /// </summary>
    public static class CapFileStream
    {
        // Fixed-length strings of the port block, in characters.
        public const int PrinterBufSize = 128;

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

        public struct Acl
        {
            public byte AclRevision;
            public byte Sbz1;
            public ushort AclSize;
            public ushort AceCount;
            public ushort Sbz2;
        }

        public struct POINTL
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// The DEVMODE dmFields bits; NonePresent (0) means no DEVMODE was read.
        /// </summary>
        [Flags]
        public enum DevModeFields
        {
            NonePresent = 0,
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
            public DevModeFields dmFields;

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
    }
}

/*
 * Wraps the Windows print spooler API in winspool.drv through P/Invoke, to list printers, drivers,
 * ports, monitors and print processors and to add or remove them, with a few registry lookups
 * under HKLM\SYSTEM\CurrentControlSet\Control\Print. Most enumeration methods make two calls. The
 * first, with a null buffer and size zero, is expected to fail with ERROR_INSUFFICIENT_BUFFER and
 * report the byte count; the second fills an HGlobal buffer that is then read as consecutive
 * fixed-size records with Marshal.PtrToStructure. EnumPrinters and GetDrivers hand that buffer
 * back through an out parameter, and ListLocalPrinters and ListPrinterDrivers free it.
 * AddPortAndMonitor chains FindMonitor, AddMonitor and AddLocalPort. Port changes go through an
 * ",XcvMonitor" handle and XcvData.
 */
using log4net;
using Microsoft.Win32;
using Ninject.Extensions.Logging;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using VirtFsService.Common.Util.Native;
using VirtFsService.Model;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Every member is static, so the class holds no instance state; the only shared values are
    /// Logger and the two public environment strings.
    /// </summary>
    public class PrinterUtil
    {
        /// <summary>
        /// Bit flags passed straight through as the Flags argument of the native EnumPrinters;
        /// ListLocalPrinters is the only caller in this class, and it uses PRINTER_ENUM_LOCAL
        /// alone.
        /// </summary>
        [Flags()]
        public enum PrinterEnumFlags
        {
            PRINTER_ENUM_DEFAULT = 0x00000001,
            PRINTER_ENUM_LOCAL = 0x00000002,
            PRINTER_ENUM_CONNECTIONS = 0x00000004,
            /// <summary>
            /// Same value as PRINTER_ENUM_CONNECTIONS, so setting or testing either name sets or
            /// tests the same bit.
            /// </summary>
            PRINTER_ENUM_FAVORITE = 0x00000004,
            PRINTER_ENUM_NAME = 0x00000008,
            PRINTER_ENUM_REMOTE = 0x00000010,
            PRINTER_ENUM_SHARED = 0x00000020,
            PRINTER_ENUM_NETWORK = 0x00000040,
            PRINTER_ENUM_EXPAND = 0x00004000,
            PRINTER_ENUM_CONTAINER = 0x00008000,
            /// <summary>
            /// Covers bits 0x00010000 through 0x00800000, which are exactly ICON1 to ICON8; ANDing
            /// a value with it keeps only those icon bits.
            /// </summary>
            PRINTER_ENUM_ICONMASK = 0x00ff0000,
            PRINTER_ENUM_ICON1 = 0x00010000,
            PRINTER_ENUM_ICON2 = 0x00020000,
            PRINTER_ENUM_ICON3 = 0x00040000,
            PRINTER_ENUM_ICON4 = 0x00080000,
            PRINTER_ENUM_ICON5 = 0x00100000,
            PRINTER_ENUM_ICON6 = 0x00200000,
            PRINTER_ENUM_ICON7 = 0x00400000,
            PRINTER_ENUM_ICON8 = 0x00800000,
            PRINTER_ENUM_HIDE = 0x01000000,
            PRINTER_ENUM_CATEGORY_ALL = 0x02000000,
            PRINTER_ENUM_CATEGORY_3D = 0x04000000
        }

        /// <summary>
        /// Flag values read into PORT_INFO_2.fPortType; one port can carry several, e.g. Write |
        /// Read gives 3.
        /// </summary>
        [Flags]
        public enum PortType
        {
            Write = 0x00000001,
            Read = 0x00000002,
            Redirected = 0x00000004,
            NetAttached = 0x00000008
        }

        /// <summary>
        /// The size-probe calls below expect this error from their first call; any other error
        /// leads to a Win32Exception, or to an empty list in EnumPrintProcessors.
        /// </summary>
        private const Int32 ERROR_INSUFFICIENT_BUFFER = 122;
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Spooler environment names to pass as environment arguments. They are public static and
        /// not readonly, so any code can reassign them.
        /// </summary>
        public static string Environment32 = "Windows NT x86";
        public static string Environment64 = "Windows x64";

        /// <summary>
        /// Passed by ref to OpenPrinter. Every use here leaves pDatatype and pDevMode zero and sets
        /// only DesiredAccess: 0xF000C for printer handles, 1 for the XcvMonitor handles in the
        /// port methods.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// CharSet.Auto on both this struct and the EnumPrintProcessors import keeps the string
        /// width of the record in step with the entry point that fills it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PRINTPROCESSOR_INFO_1
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public String pName;
        }

        /// <summary>
        /// GetPorts advances through the buffer by Marshal.SizeOf of this struct, so its fields
        /// have to match the native level-2 port record exactly. Adding, removing or reordering a
        /// field shifts every record after the first. On a 64-bit process the size is 3 pointers
        /// (24 bytes) plus two 4-byte fields, 32 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PORT_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public String pPortName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public String pMonitorName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public String pDescription;

            public PortType fPortType;

            /// <summary>
            /// Internal, but still part of the layout; dropping it would shrink SizeOf and misalign
            /// the stepping in GetPorts.
            /// </summary>
            internal UInt32 Reserved;
        }

        /// <summary>
        /// Used in both directions: read back from EnumMonitors at level 2 in GetMonitors, and
        /// passed by ref to AddMonitor at level 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITOR_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public String pName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public String pEnvironment;

            [MarshalAs(UnmanagedType.LPTStr)]
            public String pDLLName;
        }

        /// <summary>
        /// Read by GetDrivers at level 8 and stepped through by Marshal.SizeOf, so field order and
        /// widths must match the native record. pDependentFiles stays an IntPtr because it holds
        /// several null-separated strings, and LPTStr marshaling would stop at the first null. That
        /// pointer refers into the enumeration buffer, so it is only meaningful while that buffer
        /// is still allocated.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DRIVER_INFO_8
        {
            public uint cVersion;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pEnvironment;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverPath;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDataFile;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pConfigFile;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pHelpFile;

            public IntPtr pDependentFiles;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pMonitorName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDefaultDataType;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPreviousNames;

            public System.Runtime.InteropServices.ComTypes.FILETIME driverDate;

            public UInt64 driverVersion;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pMfgName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pOemUrl;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pHardwareId;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pProvider;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrintProcessor;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pVendorSetup;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pColorProfiles;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pInfPath;

            /// <summary>
            /// A plain 32-bit value, not a string pointer, whatever its prefix suggests; the
            /// marshaler copies it as a number.
            /// </summary>
            public UInt32 pDriverAndAttributes;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pCoreDriverDependencies;

            public System.Runtime.InteropServices.ComTypes.FILETIME ftMinInboxDriverVerDate;

            public UInt64 MinInboxDriverVersion;
        }

        /// <summary>
        /// Read from EnumPrinters at level 2, and also sent by AddPrinter and SetPrinter at level
        /// 2. When read, the LPTStr fields become managed strings, while the IntPtr fields keep
        /// native addresses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pServerName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrinterName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pShareName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPortName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pComment;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pLocation;

            /// <summary>
            /// When this struct comes from EnumPrinters, the value points into the enumeration
            /// buffer and means nothing once that buffer is freed.
            /// </summary>
            public IntPtr pDevMode;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pSepFile;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrintProcessor;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDatatype;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pParameters;

            public IntPtr pSecurityDescriptor;

            public uint Attributes;

            public uint Priority;

            public uint DefaultPriority;

            public uint StartTime;

            public uint UntilTime;

            public uint Status;

            public uint cJobs;

            public uint AveragePPM;
        }

        /// <summary>
        /// Marshaled by DeleteLocalPort and sent with the "DeletePort" command. Because CharSet is
        /// Unicode, the 64-character port name takes 128 bytes inline. A longer name is cut to 63
        /// characters plus a terminator by the ByValTStr marshaler.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DELETE_PORT_DATA_1
        {
            /// <summary>
            /// Declares its own constant with the same value as the class-level MAX_PORTNAME_LEN;
            /// the SizeConst on the next field resolves to this one.
            /// </summary>
            public const int MAX_PORTNAME_LEN = 64;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN)] public string psztPortName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 98)] public byte[] Reserved; //Has to be 98 bytes, always zero
            public uint dwVersion; //Has to be 1
            public uint dwReserved; //Has to be zero
        }

        public struct DRIVER_INFO_2
        {
            public uint cVersion;
            [MarshalAs(UnmanagedType.LPTStr)] public string pName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pEnvironment;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDriverPath;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDataFile;
            [MarshalAs(UnmanagedType.LPTStr)] public string pConfigFile;
        }

        // https://learn.microsoft.com/en-us/windows/win32/printdocs/driver-info-6
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DRIVER_INFO_6
        {
            /// <summary>
            /// AddDriver copies these fields in this order with StructureToPtr and passes the block
            /// as level 6, so the layout and the level number must change together. CharSet.Unicode
            /// matches the Unicode AddPrinterDriverEx import.
            /// </summary>
            public uint cVersion;
            [MarshalAs(UnmanagedType.LPTStr)] public string pName;             // Driver name
            [MarshalAs(UnmanagedType.LPTStr)] public string pEnvironment;      // e.g., "Windows x64"
            [MarshalAs(UnmanagedType.LPTStr)] public string pDriverPath;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDataFile;
            [MarshalAs(UnmanagedType.LPTStr)] public string pConfigFile;
            [MarshalAs(UnmanagedType.LPTStr)] public string pHelpFile;
            /// <summary>
            /// The marshaler copies only the pointer. DestroyStructure in AddDriver frees the
            /// strings that marshaling allocated but not this block, which stays owned by whoever
            /// filled it.
            /// </summary>
            public IntPtr pDependentFiles;                                      // MULTI_SZ: list of paths separated by nulls
            [MarshalAs(UnmanagedType.LPTStr)] public string pMonitorName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDefaultDataType;  // e.g., "NT EMF 1.008"
            [MarshalAs(UnmanagedType.LPTStr)] public string pPreviousNames;    // MULTI_SZ
            public System.Runtime.InteropServices.ComTypes.FILETIME driverDate;         // Driver date
            public ulong driverVersion;                                        // e.g., major << 48 | minor << 32 | build << 16 | revision
            [MarshalAs(UnmanagedType.LPTStr)] public string pMfgName;          // Manufacturer
            [MarshalAs(UnmanagedType.LPTStr)] public string pOemUrl;           // OEM website
            [MarshalAs(UnmanagedType.LPTStr)] public string pHardwareId;       // Optional HWID string
            [MarshalAs(UnmanagedType.LPTStr)] public string pProvider;
        }

        /// <summary>
        /// Built by AddLocalPort for the standard TCP/IP monitor and sent with the "AddPort"
        /// command. The inline string sizes come from the MAX_* constants, counted in UTF-16
        /// characters, so changing any constant changes Marshal.SizeOf and the cbSize written into
        /// the struct. With Unicode strings the fields add up to 962 bytes before any alignment
        /// padding the marshaler inserts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PortData
        {
            // Port name (required)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN)]
            public string sztPortName;

            // Port version (must be 1)
            public UInt32 dwVersion;

            // Protocol (1 = RAW, 2 = LPR)
            public UInt32 dwProtocol;

            // Size of this structure in bytes
            public UInt32 cbSize;

            // Reserved (must be 0)
            public UInt32 dwReserved;

            // IP address or hostname (for TCP/IP)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_NETWORKNAME_LEN)]
            public string sztHostAddress;

            // SNMP community name (e.g., "public")
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SNMP_COMMUNITY_STR_LEN)]
            public string sztSNMPCommunity;

            // Whether this port uses double-spool (0 = no, 1 = yes)
            public UInt32 dwDoubleSpool;

            // LPR queue name (used if protocol is LPR)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_QUEUENAME_LEN)]
            public string sztQueue;

            // IP address
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IPADDR_STR_LEN)]
            public string sztIPAddress;

            // Reserved block (must be 540 bytes)
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = RESERVED_BYTE_ARRAY_SIZE)]
            public byte[] Reserved;

            // TCP port number (typically 9100 for RAW)
            public UInt32 dwPortNumber;

            // Enable SNMP status (0 = disable, 1 = enable)
            public UInt32 dwSNMPEnabled;

            // SNMP device index (usually 1)
            public UInt32 dwSNMPDevIndex;
        }

        /// <summary>
        /// Private native entry point. The public EnumPrinters wrapper has the same name but only
        /// two parameters, so calls with seven arguments bind here. The wrapper always passes a
        /// null Name and level 2.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool EnumPrinters(PrinterEnumFlags Flags, string Name, uint Level, IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        /// <summary>
        /// Like the other Enum imports, this follows the spooler's size-probe protocol: a call with
        /// a zero buffer reports the needed bytes in pcbNeeded, and the filled call reports the
        /// record count in pcReturned.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool EnumMonitors(string pName, uint level, IntPtr pMonitors, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool EnumPrintProcessors(string pName, string pEnvironment, uint Level, IntPtr pPrintProcessorInfo, uint cbBuf, ref uint cbNeeded, ref uint cReturned);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool EnumPorts(string pName, uint level, IntPtr lpbPorts, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool EnumPrinterDrivers(string pName, string pEnvironment, uint level, IntPtr pDriverInfo, uint cdBuf, ref uint pcbNeeded, ref uint pcRetruned);

        /// <summary>
        /// Every call in this class passes IntPtr.Zero as the server name and level 2, with the
        /// struct filled by the AddMonitor wrapper.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool AddMonitor(IntPtr pName, uint Level, ref MONITOR_INFO_2 pMonitors);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool AddPrintProcessor(IntPtr pName, string pEnvironment, string pPathName, string pPrintProcessorName);

        /// <summary>
        /// Returns a printer handle, or zero on failure. The wrapper closes any nonzero handle
        /// right away.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr AddPrinter(string pName, uint Level, [In] ref PRINTER_INFO_2 pPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool DeletePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool GetPrintProcessorDirectory(IntPtr pName, string pEnv, int Level, [Out] StringBuilder outPath, int bufferSize, ref int Length);

        /// <summary>
        /// Used only by GetDriverDirectory, which passes a zero server pointer and level 1.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetPrinterDriverDirectory(IntPtr pName, string environment, int Level, [Out] StringBuilder outPath, int bufferSize, ref int Bytes);

        /// <summary>
        /// Takes the driver record as a raw pointer, so the caller decides which level's struct to
        /// marshal; AddDriver sends DRIVER_INFO_6 at level 6.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool AddPrinterDriverEx(IntPtr name, Int32 level, IntPtr driverInfo, UInt32 copyFlags);

        /// <summary>
        /// The environment is a raw pointer so that UninstallPrinterDriver can pass a block from
        /// StringToHGlobalUni, while the driver name is marshaled as a normal string.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeletePrinterDriverEx(IntPtr systemName, IntPtr environment, string driverName, int deleteFlags, int versionFlags);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetPrinter(IntPtr printerHandle, uint level, ref PRINTER_INFO_2 printerInfo, uint command);

        /// <summary>
        /// dwStatus carries the monitor's own result code, separate from the bool return value.
        /// AddLocalPort and DeleteLocalPort return dwStatus.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool XcvData(IntPtr hXcv, [MarshalAs(UnmanagedType.LPWStr)] string pszDataName, IntPtr InputData, uint cbInputData, IntPtr OutputData, uint cbOutputData, out uint cbOutputNeeded, out uint dwStatus);

        [DllImport("kernel32.dll")]
        private static extern void RtlZeroMemory(IntPtr dst, uint length);

        /// <summary>
        /// Inline buffer lengths for PortData, in characters, except RESERVED_BYTE_ARRAY_SIZE,
        /// which is in bytes. Each character costs 2 bytes because the struct is Unicode.
        /// </summary>
        public const Int32 MAX_PORTNAME_LEN = 64;
        public const Int32 MAX_NETWORKNAME_LEN = 49;
        public const Int32 MAX_SNMP_COMMUNITY_STR_LEN = 33;
        public const Int32 MAX_QUEUENAME_LEN = 33;
        public const Int32 MAX_IPADDR_STR_LEN = 16;
        public const Int32 RESERVED_BYTE_ARRAY_SIZE = 540;

        // DRIVER_COPY_FLAGS
        const uint APD_STRICT_UPGRADE = 0x00000001;
        const uint APD_STRICT_DOWNGRADE = 0x00000002;
        const uint APD_COPY_ALL_FILES = 0x00000004;
        /// <summary>
        /// AddDriver combines this flag with APD_COPY_FROM_DIRECTORY: 0x8 | 0x10 = 0x18.
        /// </summary>
        const uint APD_COPY_NEW_FILES = 0x00000008;
        const uint APD_COPY_FROM_DIRECTORY = 0x00000010;

        /// <summary>
        /// Returns every level-2 printer entry matching Flags. If the size probe succeeds, the list
        /// is empty; any failure other than an undersized buffer, or a failed second call, throws
        /// Win32Exception. The allocated buffer is handed back through bufferAddress, and the
        /// caller must free it with FreeHGlobal. ListLocalPrinters does so.
        /// </summary>
        public static List<PRINTER_INFO_2> EnumPrinters(PrinterEnumFlags Flags, out IntPtr bufferAddress)
        {
            List<PRINTER_INFO_2> printers = new List<PRINTER_INFO_2>();
            bufferAddress = IntPtr.Zero;
            uint cbNeeded = 0;
            uint cReturned = 0;

            // A null buffer with size zero only succeeds when nothing needs to be returned, so an
            // empty list is the result.
            if (EnumPrinters(Flags, null, 2, IntPtr.Zero, 0, ref cbNeeded, ref cReturned))
            {
                return printers;
            }

            // Read at once, because any later P/Invoke declared with SetLastError could overwrite
            // the thread's error value.
            var lastWin32Error = Marshal.GetLastWin32Error();

            if (lastWin32Error == ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr pAddr = Marshal.AllocHGlobal((int)cbNeeded);
                // Written before the second call. Since out parameters alias the caller's
                // variable, the caller can still free the block if the call below fails and this
                // method throws.
                bufferAddress = pAddr;

                if (EnumPrinters(Flags, null, 2, pAddr, cbNeeded, ref cbNeeded, ref cReturned))
                {
                    // Convert unmanaged memory to structures 
                    var offset = pAddr.ToInt64();
                    Type type = typeof(PRINTER_INFO_2);
                    // The records sit back to back at the start of the buffer, with the strings
                    // they point to stored after them. On a 64-bit process, PRINTER_INFO_2 is 13
                    // pointers (104 bytes) plus 8 uints (32 bytes), 136 bytes in all, so three
                    // printers start at offsets 0, 136 and 272.
                    int increment = Marshal.SizeOf(type);
                    for (int i = 0; i < cReturned; i++)
                    {
                        // PtrToStructure copies each LPTStr field into a new managed string, so
                        // the name fields stay usable after the buffer is freed; the IntPtr fields
                        // do not.
                        PRINTER_INFO_2 printerInfo2_1 = (PRINTER_INFO_2)Marshal.PtrToStructure(new IntPtr(offset), type);
                        printers.Add(printerInfo2_1);
                        offset += increment;
                    }
                    return printers;
                }

                lastWin32Error = Marshal.GetLastWin32Error();
            }

            // Reached when the probe failed with some other error or the second call failed. The
            // code is the one from the most recent failing call.
            throw new Win32Exception(lastWin32Error);
        }

        /// <summary>
        /// Lists print processors at level 1, passing empty strings for the server and environment.
        /// It never throws for a spooler error. It returns null if the size probe succeeds, and an
        /// empty list if the probe fails with another error or the second call fails, so callers
        /// must handle both null and empty.
        /// </summary>
        public static List<PRINTPROCESSOR_INFO_1> EnumPrintProcessors()
        {
            List<PRINTPROCESSOR_INFO_1> processors = new List<PRINTPROCESSOR_INFO_1>();
            uint bytesNeeded = 0;
            uint itemsReturned = 0;

            // Call once to get buffer size
            if (EnumPrintProcessors("", "", 1, IntPtr.Zero, 0, ref bytesNeeded, ref itemsReturned))
            {
                return null;
            }

            // Any error other than ERROR_INSUFFICIENT_BUFFER skips straight to returning the
            // still-empty list.
            if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr buffer = Marshal.AllocHGlobal((int)bytesNeeded);
                if (EnumPrintProcessors("", "", 1, buffer, bytesNeeded, ref bytesNeeded, ref itemsReturned))
                {
                    long ptr = buffer.ToInt64();
                    Type structType = typeof(PRINTPROCESSOR_INFO_1);
                    // PRINTPROCESSOR_INFO_1 holds one pointer, so the stride is 8 bytes on a
                    // 64-bit process and 4 on a 32-bit one.
                    int structSize = Marshal.SizeOf(structType);

                    for (int i = 0; i < itemsReturned; i++)
                    {
                        PRINTPROCESSOR_INFO_1 processor = (PRINTPROCESSOR_INFO_1)Marshal.PtrToStructure(new IntPtr(ptr), structType);
                        processors.Add(processor);
                        ptr += structSize;
                    }

                    Marshal.FreeHGlobal(buffer);
                }
            }

            return processors;
        }

        /// <summary>
        /// Lists installed port monitors at level 2 for the local machine. It throws a plain
        /// Exception if the size probe unexpectedly succeeds, and a Win32Exception for any other
        /// failure. MONITOR_INFO_2 holds only string fields, and those are copied into managed
        /// strings, so the buffer can be freed before returning.
        /// </summary>
        public static List<MONITOR_INFO_2> GetMonitors()
        {
            List<MONITOR_INFO_2> monitors = new List<MONITOR_INFO_2>();
            uint bytesNeeded = 0;
            uint count = 0;

            // Get required size
            if (EnumMonitors(null, 2, IntPtr.Zero, 0, ref bytesNeeded, ref count))
            {
                throw new Exception("EnumMonitors should fail!");
            }

            if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr buffer = Marshal.AllocHGlobal((int)bytesNeeded);
                if (EnumMonitors(null, 2, buffer, bytesNeeded, ref bytesNeeded, ref count))
                {
                    IntPtr current = buffer;
                    for (uint i = 0; i < count; i++)
                    {
                        monitors.Add((MONITOR_INFO_2)Marshal.PtrToStructure(current, typeof(MONITOR_INFO_2)));
                        // The stride is three pointers: 24 bytes on a 64-bit process, so record i
                        // starts at i * 24.
                        current = (IntPtr)((long)current + Marshal.SizeOf(typeof(MONITOR_INFO_2)));
                    }

                    Marshal.FreeHGlobal(buffer);
                    return monitors;
                }
            }

            // Reached when the probe error was not ERROR_INSUFFICIENT_BUFFER or the filled call
            // failed. In the first case, this reads the error value again.
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Same two-call pattern as GetMonitors, for level-2 port records. It throws a plain
        /// Exception if the probe succeeds, and a Win32Exception right after the probe if the error
        /// is not ERROR_INSUFFICIENT_BUFFER.
        /// </summary>
        public static List<PORT_INFO_2> GetPorts()
        {
            List<PORT_INFO_2> ports = new List<PORT_INFO_2>();
            uint bytesNeeded = 0;
            uint count = 0;

            // Get required size (per Microsoft docs) 
            if (EnumPorts(null, 2, IntPtr.Zero, 0, ref bytesNeeded, ref count))
            {
                throw new Exception("EnumPorts should fail!");
            }

            int lastWin32Error = Marshal.GetLastWin32Error();
            if (lastWin32Error != ERROR_INSUFFICIENT_BUFFER)
            {
                throw new Win32Exception(lastWin32Error);
            }

            IntPtr buffer = Marshal.AllocHGlobal((int)bytesNeeded);
            if (EnumPorts(null, 2, buffer, bytesNeeded, ref bytesNeeded, ref count))
            {
                IntPtr current = buffer;
                for (uint i = 0; i < count; i++)
                {
                    PORT_INFO_2 portInfo = (PORT_INFO_2)Marshal.PtrToStructure(current, typeof(PORT_INFO_2));
                    ports.Add(portInfo);
                    current = (IntPtr)((long)current + Marshal.SizeOf(typeof(PORT_INFO_2)));
                }

                Marshal.FreeHGlobal(buffer);
                return ports;
            }
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Lists all printer drivers at level 8, with null server and environment. bufferAddress is
        /// set only after every record has been read, so it stays zero whenever this method throws.
        /// Otherwise the caller owns the block and frees it, as ListPrinterDrivers does.
        /// </summary>
        public static List<DRIVER_INFO_8> GetDrivers(out IntPtr bufferAddress)
        {
            bufferAddress = IntPtr.Zero;
            List<DRIVER_INFO_8> drivers = new List<DRIVER_INFO_8>();
            uint bytesNeeded = 0, count = 0;

            // Get required size (per Microsoft docs) 
            if (EnumPrinterDrivers(null, null, 8, IntPtr.Zero, 0, ref bytesNeeded, ref count))
            {
                throw new Exception("EnumPrinterDrivers should fail!");
            }
            int lastWin32Error = Marshal.GetLastWin32Error();
            if (lastWin32Error != ERROR_INSUFFICIENT_BUFFER)
            {
                throw new Win32Exception(lastWin32Error);
            }

            IntPtr pAddr = Marshal.AllocHGlobal((int)bytesNeeded);
            if (EnumPrinterDrivers(null, null, 8, pAddr, bytesNeeded, ref bytesNeeded, ref count))
            {
                long addr = pAddr.ToInt64();
                Type t = typeof(DRIVER_INFO_8);
                // Kept as long so the address sum below stays in 64-bit arithmetic without a cast.
                long size = Marshal.SizeOf(t);
                for (int i = 0; i < count; i++)
                {
                    DRIVER_INFO_8 info = (DRIVER_INFO_8)Marshal.PtrToStructure(new IntPtr(addr), t);
                    drivers.Add(info);
                    addr += size;
                }

                bufferAddress = pAddr;
                return drivers;
            }
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Deletes a printer by opening a handle with full access rights and calling DeletePrinter
        /// on it. A failure at either step surfaces as a Win32Exception carrying the error code.
        /// The finally block closes the handle whenever OpenPrinter produced one, so no path leaves
        /// it open.
        /// </summary>
        public static void UninstallPrinter(string printerName)
        {
            IntPtr hPrinter = IntPtr.Zero;
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS
            {
                DesiredAccess = 0xF000C,  // = PRINTER_ALL_ACCESS, but hardcoded to hopefully avoid issues
                pDatatype = IntPtr.Zero,
                pDevMode = IntPtr.Zero
            };

            try
            {
                if (OpenPrinter(printerName, out hPrinter, ref pd) == false)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Even after a successful delete the handle still has to be released, which the
                // finally block does with ClosePrinter.
                if (DeletePrinter(hPrinter) == false)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (IntPtr.Zero != hPrinter)
                {
                    ClosePrinter(hPrinter);
                }
            }
        }

        /// <summary>
        /// Removes a driver for one environment on the local machine and returns the native bool
        /// without throwing. Callers that need the reason must read Marshal.GetLastWin32Error right
        /// after this returns.
        /// </summary>
        public static bool UninstallPrinterDriver(string driverName, string environment)
        {
            Logger.Debug($"Entered uninstall routine for printer driver: {driverName} - env: {environment}.");

            // The import takes the environment as a pointer, so it is copied to a UTF-16 block
            // here and freed in finally once the call has returned. A null environment yields
            // IntPtr.Zero, and FreeHGlobal ignores that.
            IntPtr pEnvironment = Marshal.StringToHGlobalUni(environment);
            try
            {
                return DeletePrinterDriverEx(IntPtr.Zero, pEnvironment, driverName, 0x4, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(pEnvironment);
            }
        }


        /// <summary>
        /// Creates a printer on the local server from a level-2 record. It returns 0 on success, or
        /// the Win32 error code. Only the creation matters, so the returned handle is closed
        /// immediately.
        /// </summary>
        public static int AddPrinter(PRINTER_INFO_2 printerInfo)
        {
            IntPtr hPrinter = AddPrinter("", 2, ref printerInfo);
            if (IntPtr.Zero == hPrinter)
            {
                return Marshal.GetLastWin32Error();
            }

            ClosePrinter(hPrinter);
            return 0;
        }

        /// <summary>
        /// The cap reader's lookup in VirtFsService.Common, which holds the one copy.
        /// </summary>
        public static string GetProcessorDirectory(string environment) =>
            global::VirtFsService.Common.Util.Native.PrinterUtil.GetProcessorDirectory(environment);

        /// <summary>
        /// Reads the "Driver" value of one print processor from HKLM. For environment "Windows x64"
        /// and processor "P1", the key is
        /// SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Print Processors\P1. If
        /// the key or the value is missing, the result is an empty string rather than null.
        /// </summary>
        public static string GetProcessorDriver(string environment, string processorName)
        {
            string driver;

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Default))
            {
                using (RegistryKey key = baseKey.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\" +
                    $"Print\\Environments\\{environment}\\Print Processors\\{processorName}"))
                {
                    var driverValue = key?.GetValue("Driver");
                    // key is null when the subkey is absent, and the null-conditional then makes
                    // driverValue null. Any other value is turned into text with ToString.
                    driver = driverValue == null ? string.Empty : (string)driverValue.ToString();
                }
            }

            return driver;
        }

        /// <summary>
        /// Returns the local driver directory for the given environment, or an empty string if the
        /// call fails, so the reason for a failure is not passed on. bytes receives the size the
        /// API reports but is not read.
        /// </summary>
        public static string GetDriverDirectory(string environment)
        {
            int bytes = 0;
            StringBuilder sb = new StringBuilder(4096);
            if (!GetPrinterDriverDirectory(IntPtr.Zero, environment, 1, sb, 4096, ref bytes))
            {
                return String.Empty;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Installs a driver from a DRIVER_INFO_6 on the local machine using copy flags 0x18, and
        /// throws Win32Exception on failure. The struct is copied into an HGlobal block because the
        /// import takes a raw pointer. fDeleteOld is false because the block is freshly allocated
        /// and holds no earlier marshaled strings to release.
        /// </summary>
        public static void AddDriver(DRIVER_INFO_6 driverInfo)
        {
            IntPtr pDriverInfo = IntPtr.Zero;

            try
            {
                pDriverInfo = Marshal.AllocHGlobal(Marshal.SizeOf(driverInfo));
                Marshal.StructureToPtr(driverInfo, pDriverInfo, fDeleteOld: false);

                if (!AddPrinterDriverEx(IntPtr.Zero, 6, pDriverInfo, APD_COPY_NEW_FILES | APD_COPY_FROM_DIRECTORY))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

            }
            finally
            {
                if (pDriverInfo != IntPtr.Zero)
                {
                    // Releases the unmanaged string copies that StructureToPtr made for the LPTStr
                    // fields, and must run before the block itself is freed; skipping it would
                    // leak those strings.
                    Marshal.DestroyStructure(pDriverInfo, typeof(DRIVER_INFO_6));
                    Marshal.FreeHGlobal(pDriverInfo);
                }
            }
        }

        /// <summary>
        /// Registers a port monitor, holding SE_LOAD_DRIVER_NAME for the duration of the call
        /// through Privileges. It first tries the full DLL path, then retries with the file name
        /// alone. It returns 0 on success, or the error code from the second attempt. The finally
        /// block disables the privilege again on every path, including exceptions.
        /// </summary>
        public static int AddMonitor(string monitorName, string monitorDll, string monitorEnvironment)
        {
            try
            {
                Logger.Debug($"Adding monitor: {monitorName}.");
                Privileges.EnablePrivilege(SecurityEntity.SE_LOAD_DRIVER_NAME);
                Logger.Debug("Enabled SE_LOAD_DRIVER_NAME privilege for adding monitor.");

                MONITOR_INFO_2 monitorInfo = new MONITOR_INFO_2
                {
                    pDLLName = monitorDll,
                    pEnvironment = monitorEnvironment,
                    pName = monitorName
                };


                Logger.Debug($"Monitor: {monitorName}. DLL: {monitorDll}. Env: {monitorEnvironment}");
                if (AddMonitor(IntPtr.Zero, 2, ref monitorInfo) == false)
                {
                    // For example, "D:\dir\mon.dll" becomes "mon.dll" for the retry.
                    monitorInfo.pDLLName = Path.GetFileName(monitorDll);

                    if (AddMonitor(IntPtr.Zero, 2, ref monitorInfo) == false)
                        return Marshal.GetLastWin32Error();
                }
            }
            finally
            {
                Privileges.DisablePrivilege(SecurityEntity.SE_LOAD_DRIVER_NAME);
            }
            return 0;
        }

        /// <summary>
        /// Adds a port through the monitor's XcvMonitor handle. Non-TCP monitors receive the bare
        /// port name; the standard TCP/IP monitor receives a filled PortData. It returns the
        /// OpenPrinter error code if the monitor handle cannot be opened, and otherwise the
        /// dwStatus reported by XcvData. AddPortAndMonitor treats 0xB7 from here as the port
        /// already existing.
        /// </summary>
        public static int AddLocalPort(string portName, string monitorName)
        {
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS();
            pd.pDatatype = System.IntPtr.Zero;
            pd.pDevMode = System.IntPtr.Zero;

            pd.DesiredAccess = 1;

            bool usingTcpMon = false;
            // Any name containing "local" in any case is replaced: both "localspl.dll" and "Local
            // Port" become "Local Port". The TCP branch accepts either the DLL name or the display
            // name.
            if (monitorName.ToLower().Contains("local"))
            {
                monitorName = "Local Port";
            }
            else if (monitorName.Equals("tcpmon.dll", StringComparison.OrdinalIgnoreCase) || monitorName.Equals("Standard TCP/IP Port", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug("Detected standard TCP monitor. Setting monitor name to be: Standard TCP/IP Port");
                monitorName = "Standard TCP/IP Port";
                usingTcpMon = true;
            }

            IntPtr handle;
            // Obtain a handle to the XcvMonitor. 
            var monitorString = ",XcvMonitor " + monitorName;

            Logger.Debug("Getting monitor handle for: " + monitorString);

            // The name has no server part and no printer, just ",XcvMonitor Local Port" for
            // example, which makes OpenPrinter return a handle to the monitor itself.
            if (!OpenPrinter(monitorString, out handle, ref pd))
                return Marshal.GetLastWin32Error();

            Logger.Debug("Monitor handle gotten. Attempting to add port.");

            uint itemsReturned, status;
            if (!usingTcpMon)
            {
                IntPtr pdata = Marshal.StringToHGlobalUni(portName);

                Logger.Debug($"Issuing add port call. PortPtr value: 0x{pdata:X}");

                // The byte count covers the UTF-16 characters plus the terminator: the port
                // "LPT5:" has 5 characters, so 5 * 2 + 2 = 12 bytes.
                XcvData(handle, "AddPort", pdata, (uint)(portName.Length * 2 + 2), IntPtr.Zero, 0, out itemsReturned, out status);

                Logger.Debug($"Port addition call result: {status}.");

                // Close the monitor handle
                ClosePrinter(handle);

                // XcvData has already returned, so the input block is no longer in use and can be
                // freed after the handle is closed.
                Marshal.FreeHGlobal(pdata);
            }
            else
            {
                Logger.Debug("Adding network port to the system.");

                var pd2 = new PortData();
                pd2.dwVersion = 1;
                pd2.dwProtocol = 1;
                pd2.dwPortNumber = 9100;
                pd2.dwReserved = 0;
                pd2.sztPortName = portName;
                pd2.sztIPAddress = portName;
                pd2.sztHostAddress = portName;
                pd2.sztSNMPCommunity = "public";
                pd2.dwSNMPEnabled = 1;
                pd2.dwSNMPDevIndex = 1;

                // cbSize is set before StructureToPtr because the marshaler copies the struct as
                // it stands at that moment; setting it afterwards would send 0.
                var size = (uint)Marshal.SizeOf(pd2);
                pd2.cbSize = size;

                IntPtr pdata = Marshal.AllocHGlobal((int)size);

                Marshal.StructureToPtr(pd2, pdata, true);

                XcvData(handle, "AddPort", pdata, size, IntPtr.Zero, 0, out itemsReturned, out status);

                Logger.Debug($"Network port add result: {status}.");

                // Close the monitor handle 
                ClosePrinter(handle);

                Marshal.FreeHGlobal(pdata);
            }

            // Both branches come here after closing the handle, so the return value is always the
            // monitor's dwStatus.
            return (int)status;
        }

        /// <summary>
        /// Removes a port through the monitor's XcvMonitor handle, mirroring AddLocalPort. Here
        /// only "tcpmon.dll" is mapped to "Standard TCP/IP Port"; a name that is already "Standard
        /// TCP/IP Port" passes through unchanged. It returns the OpenPrinter error code, or the
        /// dwStatus from XcvData.
        /// </summary>
        public static int DeleteLocalPort(string portName, string monitorName)
        {
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS();
            pd.pDatatype = System.IntPtr.Zero;
            pd.pDevMode = System.IntPtr.Zero;
            pd.DesiredAccess = 1;

            if (monitorName.ToLower().Contains("local"))
            {
                monitorName = "Local Port";
            }
            else if (monitorName.Equals("tcpmon.dll", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug("Detected standard TCP monitor. Setting monitor name to be: Standard TCP/IP Port");
                monitorName = "Standard TCP/IP Port";
            }

            IntPtr handle;
            // Obtain a handle to the XcvMonitor. 
            var monitorString = ",XcvMonitor " + monitorName;

            Logger.Debug("Getting monitor handle for: " + monitorString);

            if (!OpenPrinter(monitorString, out handle, ref pd))
                return Marshal.GetLastWin32Error();

            Logger.Debug("Monitor handle gotten. Attempting to delete port.");

            // Build up the delete port structure
            var pd2 = new DELETE_PORT_DATA_1();
            // Names longer than 63 characters are cut by the 64-character ByValTStr field, so the
            // monitor would receive the shortened name.
            pd2.psztPortName = portName;
            pd2.dwReserved = 0;
            pd2.dwVersion = 1;

            var size = (uint)Marshal.SizeOf(pd2);
            IntPtr pdata = Marshal.AllocHGlobal((int)size);

            Marshal.StructureToPtr(pd2, pdata, true);

            Logger.Debug("Issuing delete port call.");

            uint itemsReturned, status;
            XcvData(handle, "DeletePort", pdata, size, IntPtr.Zero, 0, out itemsReturned, out status);

            Logger.Debug($"Port deletion call result: {status}.");

            // Close the monitor handle
            ClosePrinter(handle);

            Marshal.FreeHGlobal(pdata);

            // The bool return of XcvData is not consulted; the monitor's status is the result.
            return (int)status;
        }

        /// <summary>
        /// Registers a print processor on the local machine. Note the order: driverName goes into
        /// pPathName and processorName into pPrintProcessorName. It returns 0, or the Win32 error
        /// code.
        /// </summary>
        public static int AddPrintProcessor(string environment, string processorName, string driverName)
        {
            if (!AddPrintProcessor(IntPtr.Zero, environment, driverName, processorName))
            {
                return Marshal.GetLastWin32Error();
            }
            return 0;
        }

        /// <summary>
        /// Lists local printers and frees the enumeration buffer in finally. The free also happens
        /// when EnumPrinters throws after allocating, because the out parameter was written before
        /// its second call. Exceptions still propagate to the caller.
        /// </summary>
        public static List<PRINTER_INFO_2> ListLocalPrinters()
        {
            IntPtr pAddr = IntPtr.Zero;
            List<PRINTER_INFO_2> printers = new List<PRINTER_INFO_2>();

            try
            {
                printers = EnumPrinters(PrinterEnumFlags.PRINTER_ENUM_LOCAL, out pAddr);
            }
            finally
            {
                if (pAddr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pAddr);
                }
            }
            return printers;
        }

        /// <summary>
        /// Lists all drivers and frees the buffer if GetDrivers returned one; when GetDrivers
        /// throws, pAddr is still zero and nothing is freed here.
        /// </summary>
        public static List<DRIVER_INFO_8> ListPrinterDrivers()
        {
            IntPtr pAddr = IntPtr.Zero;
            List<DRIVER_INFO_8> drivers = new List<DRIVER_INFO_8>();

            try
            {
                drivers = GetDrivers(out pAddr);
            }
            finally
            {
                if (pAddr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pAddr);
                }
            }
            return drivers;
        }

        /// <summary>
        /// Makes sure a port and its monitor exist. If monitorName is empty, it looks up the owning
        /// monitor in the registry with FindMonitor. Monitor names starting with "local" and
        /// "tcpmon.dll" need no install; any other monitor DLL is copied if missing and then
        /// registered, and failures there are only logged. The return value is always the
        /// AddLocalPort result, since hr is overwritten.
        /// </summary>
        public static int AddPortAndMonitor(string portName, string monitorName, string monitorDll, string monitorEnvironment)
        {
            int hr = 0;

            // When FindMonitor finds no match, both values come back as empty strings, and the
            // rest of the method runs with an empty monitor name.
            if (string.IsNullOrEmpty(monitorName))
            {
                FindMonitor(portName, out var portMonitorName, out var monitorPath);
                monitorName = portMonitorName;
                monitorDll = monitorPath;
                Logger.Debug($"Monitor name after search: {monitorName}. Monitor DLL: {monitorDll}.");
            }

            // This test uses StartsWith, while AddLocalPort maps any name containing "local", so
            // "mylocal" installs a monitor here but is treated as "Local Port" there.
            if (monitorName.ToLower().StartsWith("local"))
            {
                Logger.Debug("Printer uses local monitor, not adding a monitor for printer.");
            }
            else if (monitorName.Equals("tcpmon.dll", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug("Printer uses the standard windows TCPMON port monitor. It is not necessary to add it.");
            }
            else
            {
                Logger.Debug($"Adding port monitor: {monitorName} to the system.");

                // The path returned by VirtualFsEntry.GetOriginalPath is where the DLL is copied
                // to and the path later passed to AddMonitor.
                var orgPortMonitorPath = VirtualFsEntry.GetOriginalPath(monitorDll);

                // Check if orgPortMonitorPath is not a dll path and monitorName is a dll path.
                if (!orgPortMonitorPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && monitorName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Debug($"Monitor DLL detected in monitor name entry: {monitorName}.");
                    orgPortMonitorPath = Path.Combine(orgPortMonitorPath, monitorName);
                    Logger.Debug($"Final monitor path: {orgPortMonitorPath}.");
                }

                var monitorDllFileName = Path.GetFileName(orgPortMonitorPath);

                Logger.Debug($"Port monitor path: {orgPortMonitorPath}. DLL: {monitorDllFileName}. Monitor DLL full path: {monitorDll}.");

                // A file that already exists is never overwritten. A failed copy is logged as a
                // warning, and registration is still attempted.
                if (!File.Exists(orgPortMonitorPath))
                {
                    try
                    {
                        Logger.Debug("Copying monitor DLL to system path.");
                        File.Copy(monitorDll, orgPortMonitorPath);

                        Logger.Debug("Monitor DLL copied successfully.");
                    }
                    catch (Exception e)
                    {
                        Logger.Warn($"Failed to copy port monitor DLL to system path. Error: {e.Message} The printer may not be functional after install.");
                    }
                }


                // AddMonitor returns 0 or a Win32 error code; any code other than the three
                // handled below is logged and otherwise ignored.
                hr = AddMonitor(monitorName, orgPortMonitorPath, monitorEnvironment);
                if (hr == 0)
                {
                    Logger.Debug($"Port monitor: {monitorName} installed.");
                }
                else if (hr == 0x000000B7 || hr == 3006)
                {
                    // Port monitor already exists, or Monitors have been upgraded
                    Logger.Debug($"Port monitor: {monitorName} already exists on the system.");
                }
                else
                {
                    Logger.Warn($"Failed to add port monitor to the system. Error: {new Win32Exception(hr).Message}");
                }
            }

            Logger.Debug($"Adding printer port to the system: {portName}.");

            // The mapped monitor name is passed on, so a name found by FindMonitor or given by the
            // caller decides which XcvMonitor handle AddLocalPort opens.
            hr = AddLocalPort(portName, monitorName);
            if (hr == 0)
            {
                Logger.Debug($"Added printer port: {portName} to the system.");
            }
            else if (hr == 0x000000B7) // ERROR_ALREADY_EXISTS
            {
                // Port already exists
                Logger.Debug($"Port: {portName} already exists on the system.");
            }
            else
            {
                Logger.Warn($"Failed to add port to the system. Error: {new Win32Exception(hr).Message}");
            }
            return hr;
        }

        /// <summary>
        /// Finds which monitor owns a port by scanning every subkey of
        /// HKLM\SYSTEM\CurrentControlSet\Control\Print\Monitors and comparing the value names under
        /// its "Ports" or "PortList" subkey with portName, ignoring case. The scan does not stop at
        /// the first hit, so the last matching monitor in GetSubKeyNames order wins. Both outputs
        /// start empty, and any exception is logged and swallowed, leaving whatever had been set.
        /// </summary>
        public static void FindMonitor(string portName, out string monitorName, out string monitorPath)
        {
            monitorName = string.Empty;
            monitorPath = string.Empty;
            if (string.IsNullOrEmpty(portName))
            {
                Logger.Warn("Port name is null or empty, cannot find monitor.");
                return;
            }

            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Default))
                {
                    using (RegistryKey monitorsKey = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors"))
                    {
                        if (monitorsKey is null)
                        {
                            Logger.Error(@"Unable to open monitor key: SYSTEM\CurrentControlSet\Control\Print\Monitors.");
                            return;
                        }

                        foreach (string monitor in monitorsKey.GetSubKeyNames())
                        {
                            Logger.Debug($"Opening monitor key: {monitor}.");
                            using (RegistryKey monitorKey = monitorsKey.OpenSubKey(monitor))
                            {
                                if (monitorKey is null)
                                {
                                    Logger.Warn($"Unable to open monitor key: {monitor}.");
                                    continue;
                                }

                                var monitorSubKeys = monitorKey.GetSubKeyNames();

                                if (monitorSubKeys == null || monitorSubKeys.Length == 0)
                                {
                                    Logger.Debug($"No subkeys found in monitor: {monitor}.");
                                    continue;
                                }

                                RegistryKey portKey = null;

                                try
                                {
                                    // "Ports" is checked before "PortList", so when both exist
                                    // only "Ports" is searched. This Contains is the LINQ ordinal
                                    // comparison on a string array, so only these exact spellings
                                    // are recognised.
                                    if (monitorSubKeys.Contains("Ports"))
                                    {

                                        Logger.Debug($"Found Ports key in monitor: {monitor}.");
                                        portKey = monitorKey.OpenSubKey("Ports");

                                    }
                                    else if (monitorSubKeys.Contains("PortList"))
                                    {
                                        Logger.Debug($"Found PortList key in monitor: {monitor}.");
                                        portKey = monitorKey.OpenSubKey("PortList");
                                    }

                                    // Neither subkey is present, or it could not be opened.
                                    // continue still runs the finally below, which handles a null
                                    // portKey.
                                    if (portKey is null)
                                    {
                                        Logger.Warn($"Unable to open port key in monitor: {monitor}.");
                                        continue;
                                    }

                                    string[] portValues = portKey.GetValueNames();

                                    if (portValues is null)
                                    {
                                        Logger.Warn($"Error retrieving values for key: {portKey}.");
                                        continue;
                                    }

                                    Logger.Debug($"Found {portValues.Length} values in monitor: {monitor}.");

                                    if (portValues.Length == 0)
                                    {
                                        Logger.Debug($"No values found in monitor: {monitor}.");
                                        continue;
                                    }

                                    foreach (string value in portValues.ToArray())
                                    {
                                        // The comparison ignores case, so a value named "NE01:"
                                        // matches a portName of "ne01:".
                                        if (value.Equals(portName, StringComparison.OrdinalIgnoreCase))
                                        {
                                            Logger.Debug($"Found port: {portName} in monitor: {monitor}.");
                                            monitorName = monitor;
                                            // The path comes from the monitor's own key, not the
                                            // port key; a missing "Driver" value gives an empty
                                            // string.
                                            monitorPath = monitorKey.GetValue("Driver")?.ToString() ?? string.Empty;
                                            Logger.Debug($"Monitor path found: {monitorPath}.");
                                        }
                                    }
                                }
                                finally
                                {
                                    // Disposes the port subkey on every path out of the try block,
                                    // including each continue.
                                    portKey?.Dispose();
                                }
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // Any registry or security error ends the search quietly. Callers cannot tell a
                // failure from "not found" except through the log.
                Logger.Warn($"Error searching for monitor name. Error: {ex}");
            }
        }
        /// <summary>
        /// Applies the whole PRINTER_INFO_2 with command 0, not only the port. Every field passed
        /// in replaces the current setting, so the caller should start from the values the printer
        /// already has.
        /// </summary>
        public static bool ChangePrinterPort(PRINTER_INFO_2 printerInfo)
        {
            // Opens the printer named in printerInfo with full access rights, applies the record,
            // and returns false after logging the error code if either step fails. The finally
            // block closes the handle whenever one was opened.
            IntPtr hPrinter = IntPtr.Zero;
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS
            {
                DesiredAccess = 0xF000C,  /* = PRINTER_ALL_ACCESS, but hardcoded to hopefully avoid issues */
                pDatatype = IntPtr.Zero,
                pDevMode = IntPtr.Zero
            };
            try
            {
                if (!OpenPrinter(printerInfo.pPrinterName, out hPrinter, ref pd))
                {
                    Logger.Error($"Failed to open printer: {Marshal.GetLastWin32Error()}");
                    return false;
                }

                // Level 2 must match the PRINTER_INFO_2 passed by ref. The strings are marshaled
                // to native memory for the duration of this call only.
                if (!SetPrinter(hPrinter, 2, ref printerInfo, 0))
                {
                    Logger.Error($"Failed to set printer info: {Marshal.GetLastWin32Error()}");
                    return false;
                }

                Logger.Debug("Printer port changed successfully.");
                return true;
            }
            finally
            {
                if (IntPtr.Zero != hPrinter)
                {
                    ClosePrinter(hPrinter);
                }
            }

        }
    }
}

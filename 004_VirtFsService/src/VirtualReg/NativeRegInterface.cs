/*
 * Declares the native entry points that the service calls for virtual registry keys, redirects,
 * per-session access, ignored and monitored processes, and related setup tasks. Each method is a
 * static extern binding with no managed logic, so behaviour and errors come from the native
 * module. The runtime loads that module on the first call. A missing export raises
 * EntryPointNotFoundException only when that particular method is invoked. CharSet.Unicode makes
 * every string cross the boundary as UTF-16, and each call that returns text fills a
 * caller-supplied StringBuilder whose size is passed alongside it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.VirtualReg;

/// <summary>
/// Holds only static extern declarations and no instance state, so callers use the methods directly
/// through the type name.
/// </summary>
public class NativeRegInterface
{
    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern void AddAllowedSession(
        [In] string keyName,
        [In] int allowedSession
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int AddCapDirectory(string capDirectory);

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int AddIgnoredProcessById(int processId);

    /// <summary>
    /// The native side receives only a pointer to an array of string pointers. The count is the
    /// only length it gets, so num_rules must equal passThroughRules.Length.
    /// </summary>
    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int AddRegPassThroughRule(
        int num_rules,
        [In] string[] passThroughRules
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int AddRedirect([In] string sourceKey, [In] string targetKey);

    /// <summary>
    /// A bool without MarshalAs marshals as a four-byte Win32 BOOL, both as a parameter and as the
    /// return. The data array arrives as a bare pointer, so dataSize must carry its length: a
    /// four-byte value passes data.Length 4 and dataSize 4.
    /// </summary>
    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool AddVirtualRegKey(
        [In] string keyName,
        [In] bool createOnly,
        uint dataKind,
        [In] string valueName,
        [In] byte[] data,
        ulong dataSize,
        int capIndex,
        bool persistent,
        int allowedSession,
        bool cloakChildren,
        bool systemWide,
        bool handleCreates
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern void CleanupVirtualRegKey([In] string keyName);

    /// <summary>
    /// The StringBuilder is marshaled as a writable UTF-16 buffer and copied back after the call.
    /// Its Capacity should be at least bufferLength characters, because that is the size the native
    /// side is told. Both out parameters are written through pointers.
    /// </summary>
    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool GetRegEntry(
        ulong index,
        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer,
        uint bufferLength,
        out uint reqBufferLength,
        out bool hasAlternateData
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern ulong GetRegEntryCount();

    /// <summary>
    /// info is passed by pointer, so the native code can both read and overwrite the caller's
    /// VirtualRegKeyInfo. The managed struct layout must match the native one field for field.
    /// </summary>
    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool GetRegKeyInfo(
        ulong index,
        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer,
        uint bufferLength,
        out uint reqBufferLength,
        ref VirtualRegKeyInfo info
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool GetSignedFileTimeStamp(
        [In] string filePath,
        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer,
        uint bufferLength
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int GetVirtualizedKeys(
        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer,
        uint bufferLength,
        out uint reqBufferLength
    );

    /// <summary>
    /// The size argument comes before the buffer here, unlike the neighbouring getters, so callers
    /// must follow this exact parameter order.
    /// </summary>
    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool GetVhdDetails(
        int bufferSizeChars,
        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder outputBuffer,
        out uint reqBufferLength
    );

    /// <summary>
    /// SetLastError makes the runtime capture the native last-error value, which
    /// Marshal.GetLastWin32Error can read after this call. With a void return, that value is the
    /// only failure signal.
    /// </summary>
    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    public static extern void GetUserSidForSession(
        int sessionId,
        [MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer,
        uint bufferLengthChars
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern ulong InstallPrinterDriver(
        [In] string infPath,
        [In] string driverName,
        [In] string environMent
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern uint InstallSxsManifest([In] string manifestPath);

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool IsStarted();

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern void RemoveAllowedSession([In] string keyName, [In] int session);

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern void RemoveAllowedSessionFromAll([In] int session);

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int RemoveIgnoredProcessById(int processId);

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int RemoveRedirect([In] string sourceKey);

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool SetFileOwner([In] string filePath, [In] string ownerSid);

    /// <summary>
    /// Uses the same count-plus-array pattern as AddRegPassThroughRule, so numIgnored must equal
    /// ignoredProcessNames.Length.
    /// </summary>
    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern void Start(int numIgnored, [In] string[] ignoredProcessNames);

    /// <summary>
    /// numHooked is the only length the native side sees for hookedProcessNames.
    /// </summary>
    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int StartProcessMonitor(
        int numHooked,
        [In] string[] hookedProcessNames
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern void Stop(bool cleanup);

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern int StopProcessMonitor();

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool SetFileAssociation(
        string extension,
        string progID,
        string userSid
    );

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool StartLogging();

    [DllImport("VirtRegModule.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern bool RunScripts(
        string capPath,
        int userProcessId,
        bool pre,
        bool playback
    );

    /// <summary>
    /// Unlike the other declarations, this one uses Cdecl instead of the default Winapi convention
    /// and returns a one-byte boolean instead of a four-byte BOOL. If either attribute disagrees
    /// with the export, the result is misread, and on x86 the stack is left unbalanced. faOneCount
    /// gives the length of the UTF-16 pointer array.
    /// </summary>
    [DllImport(
        "VirtRegModule.dll",
        CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl
    )]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool StartPriorityMonitoring(
        int faOneCount,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]
        string[] faone_list
    );
}

using System.Runtime.InteropServices;

namespace cs_cap.Util.Native;

public static class Win32FindFile
{
    /// <summary>
    /// The Win32 FILETIME: 100-nanosecond intervals since 1601 in two 32-bit halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }
}

using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text;

namespace VirtFsService.Common.Util.Native
{
    /// <summary>The kernel32 calls of FsPath, the cap reader and VirtFsService's Util classes (Windows-only).</summary>
    public static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
        public static extern SafeFileHandle CreateFile(string fileName, FileAccess fileAccess, FileShare fileShare,
            IntPtr securityAttributes, FileMode creationDisposition, FileAttributes flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, int cchBuffer);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

        /// <summary>
        /// The session a process runs in (kernel32's ProcessIdToSessionId, which .NET's
        /// Process.SessionId gives on every system); false, with 0, once the process is gone.
        /// </summary>
        public static bool ProcessIdToSessionId(uint processId, out uint sessionId)
        {
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById((int)processId);
                sessionId = (uint)process.SessionId;
                return true;
            }
            catch (Exception)
            {
                sessionId = 0;
                return false;
            }
        }
    }
}

using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VirtFsService.VirtualFs
{
    /// <summary>
    /// The native file open that the cap reader falls back to (kernel32 CreateFileW: Windows-only).
    /// </summary>
    public partial class VirtualFsManager
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
        public static extern SafeFileHandle CreateFile(string fileName, FileAccess fileAccess, FileShare fileShare,
            IntPtr securityAttributes, FileMode creationDisposition, FileAttributes flags, IntPtr template);
    }
}

using System;
using System.Runtime.InteropServices;

namespace VirtFsService.Util.Native
{
    public static class RegistryUtil
    {
        /// <summary>Frees memory Windows allocated with LocalAlloc (kernel32: Windows-only).</summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);
    }
}

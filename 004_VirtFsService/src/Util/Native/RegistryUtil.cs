using System;
using System.Runtime.InteropServices;

namespace VirtFsService.Util.Native
{
    public static class RegistryUtil
    {
        /// <summary>Frees memory Windows allocated with LocalAlloc (kernel32: Windows-only).</summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>The key's access rules (its DACL) as a binary security descriptor (Windows-only).</summary>
        public static byte[] GetRegKeyDaclBytes(this Microsoft.Win32.RegistryKey key)
        {
            return key.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access)
                .GetSecurityDescriptorBinaryForm();
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.Util.Native
{
    /// <summary>
    /// Volumes and the folders they are mounted on (kernel32: Windows-only).
    /// </summary>
    public static class VolumeUtil
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathNamesForVolumeNameW(string volumeName, char[] volumePathNames,
            int bufferLength, out int returnLength);

        /// <summary>
        /// Every path a volume is mounted on, for example "C:\" and "C:\Mounts\App\" for
        /// "\\?\Volume{guid}\". A volume name given without its trailing backslash gets one.
        /// </summary>
        public static List<string> GetMountPoints(string volumeGuid)
        {
            var volumeName = volumeGuid.EndsWith("\\") ? volumeGuid : volumeGuid + "\\";
            var buffer = new char[1024];
            if (!GetVolumePathNamesForVolumeNameW(volumeName, buffer, buffer.Length, out var length))
            {
                buffer = new char[length];
                if (!GetVolumePathNamesForVolumeNameW(volumeName, buffer, buffer.Length, out length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            var mountPoints = new List<string>();
            foreach (var name in new string(buffer, 0, Math.Max(0, length)).Split('\0'))
            {
                if (name.Length > 0)
                {
                    mountPoints.Add(name);
                }
            }
            return mountPoints;
        }
    }
}

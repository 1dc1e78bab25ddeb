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

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle file,
            StringBuilder path, uint length, uint flags);

        private const uint VOLUME_NAME_GUID = 0x1;

        /// <summary>
        /// The path of an existing file with its volume named by GUID, for example
        /// "\\?\Volume{guid}\Apps\a.exe" for "C:\Apps\a.exe".
        /// </summary>
        public static string GetFinalPathName(string path)
        {
            using (var handle = System.IO.File.OpenHandle(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                       System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
            {
                var buffer = new StringBuilder(1024);
                var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, VOLUME_NAME_GUID);
                if (length == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                if (length > buffer.Capacity)
                {
                    buffer.EnsureCapacity((int)length);
                    length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, VOLUME_NAME_GUID);
                }
                return buffer.ToString(0, (int)length);
            }
        }

        /// <summary>
        /// The volume part of a path: "\\?\Volume{guid}\" for a GUID path, else its root
        /// ("C:\").
        /// </summary>
        public static string ExtractVolumeFromPath(string path)
        {
            var match = System.Text.RegularExpressions.Regex.Match(path, @"^\\\\\?\\Volume\{[0-9a-fA-F-]+\}\\");
            return match.Success ? match.Value : System.IO.Path.GetPathRoot(path);
        }
    }
}

using System;
using System.Linq;
using System.Management;

namespace VirtFsService.IoC
{
    public static class IocHelper
    {
        /// <summary>
        /// Whether the Remote Desktop Session Host role is installed (Win32_ServerFeature 18), the
        /// feature that makes a Windows server a terminal server. Only Windows has it.
        /// </summary>
        public static bool HasTerminalServerFeature()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            using (var searcher = new ManagementObjectSearcher("SELECT ID FROM Win32_ServerFeature WHERE ID = 18"))
            {
                return searcher.Get().Cast<ManagementObject>().Any();
            }
        }
    }
}

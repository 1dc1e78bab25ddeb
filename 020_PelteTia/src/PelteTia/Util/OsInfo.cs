using System;
using System.Runtime.InteropServices;

namespace PelteTia.Util
{
    /// <summary>
    /// The operating system this program runs on, for the log header.
    /// </summary>
    public static class OsInfo
    {
        public static string Name => RuntimeInformation.OSDescription;

        public static string Version => Environment.OSVersion.Version.ToString();
    }
}

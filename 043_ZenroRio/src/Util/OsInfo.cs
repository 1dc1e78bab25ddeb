using System;
using System.Runtime.InteropServices;

namespace ProfileUnity.Public.Utility
{
    /// <summary>The operating system's name and version, for log headers.</summary>
    public static class OsInfo
    {
        public static string Name => RuntimeInformation.OSDescription;

        public static Version Version => Environment.OSVersion.Version;
    }
}

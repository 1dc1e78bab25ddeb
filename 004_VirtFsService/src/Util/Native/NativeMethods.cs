// Same calls as 043_ZenroRio/src/Util/Native/NativeMethods.cs.
using System.Runtime.InteropServices;
using System.Text;

namespace VirtFsService.Util.Native
{
    /// <summary>The kernel32 calls of FsPath and the Util classes (Windows-only).</summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, int cchBuffer);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);
    }
}

using System.Runtime.InteropServices;

namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// What VirtRegModule's GetRegKeyInfo fills for a key: the native form of KeyFullInfo (last
    /// write time as a FILETIME value, then the counts and longest lengths).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VirtualRegKeyInfo
    {
        public long LastWriteTime;
        public uint SubKeyCount;
        public uint MaxNameLength;
        public uint ValueCount;
        public uint MaxValueNameLength;
        public uint MaxValueDataSizeBytes;
    }
}

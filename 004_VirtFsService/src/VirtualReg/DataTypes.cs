namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// The registry value types (winnt.h REG_* numbers) as the cap files carry them.
    /// </summary>
    public static class DataTypes
    {
        public const int REG_NONE = 0;
        public const int REG_SZ = 1;
        public const int REG_EXPAND_SZ = 2;
        public const int REG_BINARY = 3;
        public const int REG_DWORD = 4;
        public const int REG_DWORD_BIG_ENDIAN = 5;
        public const int REG_LINK = 6;
        public const int REG_MULTI_SZ = 7;
        public const int REG_QWORD = 11;
    }
}

namespace VirtFsService.Common.VirtualReg;

/// <summary>
/// The Windows registry value types, by their numbers in the registry and in cap files.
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

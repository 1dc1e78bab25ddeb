/*
 * Holds summary figures for a registry key: subkey and value counts, name and data size maxima,
 * and a last-write time.
 */
namespace VirtFsService.VirtualReg.KeyInfo;

public class KeyFullInfo
{
    public DateTime LastWriteTime { get; set; }
    public uint SubKeyCount { get; set; }
    public uint MaxNameLength { get; set; }
    public uint ValueCount { get; set; }
    public uint MaxValueNameLength { get; set; }
    public uint MaxValueDataSizeBytes { get; set; }

    /// <summary>
    /// Every count and maximum starts at zero; LastWriteTime starts as local time, not UTC.
    /// </summary>
    public KeyFullInfo()
    {
        MaxNameLength = 0;
        ValueCount = 0;
        MaxValueNameLength = 0;
        MaxValueDataSizeBytes = 0;
        LastWriteTime = DateTime.Now;
        SubKeyCount = 0;
    }
}

/*
 * Holds a file's three timestamps, end-of-file size and attribute bits as settable properties.
 */
namespace VirtFsService.VirtualFs;

public class CachedAttributes
{
    public DateTime CreationTime { get; set; }
    public DateTime LastAcessTime { get; set; }
    public DateTime LastWriteTime { get; set; }
    public long EndOfFile { get; set; }
    public uint FileAttributes { get; set; }
}

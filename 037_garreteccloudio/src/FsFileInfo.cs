/*
 * Plain data holder for a file's UTC times, full path and byte length.
 */
using System;

namespace garretec.cloud.io;

public class FsFileInfo
{
    public DateTime CreationTimeUtc { get; set; }
    public DateTime? LastWriteTimeUtc { get; set; }
    public string FullName { get; set; }
    public long Length { get; set; }
}

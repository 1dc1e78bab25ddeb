/*
 * Plain data holder for a directory's UTC creation time and full path.
 */
using System;

namespace garretec.cloud.io;

public class FsDirectoryInfo
{
    public DateTime CreationTimeUtc { get; set; }
    public string FullName { get; set; }
}

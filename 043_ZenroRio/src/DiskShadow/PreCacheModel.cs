/*
 * Holds one pre-cache job's state: its shadow, the offsets to cache and those finished, start and
 * end times, whether it is running, and any errors collected.
 */
using System;
using System.Collections.Generic;

namespace ZenroRio.DiskShadow;

public class PreCacheModel
{
    public IDiskShadow DiskShadow { get; set; }
    public List<ulong> Offsets { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public bool Running { get; set; }
    public List<string> ErrorMessages { get; set; } = new();
    public List<ulong> CompletedOffsets { get; set; }
    public string JobId { get; set; }
    public bool Errors { get; set; }
}

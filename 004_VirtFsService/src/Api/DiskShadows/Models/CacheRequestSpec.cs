using System.Collections.Generic;
using Sentinel.Proto;

namespace VirtFsService.Api.DiskShadows.Models;

/// <summary>
/// A request to fetch a disk shadow's blocks ahead of use: all of them or the given offsets, at a
/// bandwidth limit (ulong.MaxValue: outside the shared limit).
/// </summary>
public class CacheRequestSpec
{
    public string LocalPath { get; set; }
    public bool CacheAllBlocks { get; set; }
    public List<ulong> Offsets { get; set; }
    public ulong RateLimitKbps { get; set; }
}

/// <summary>A running pre-cache job: what was asked and what its sentinel reports.</summary>
public class PreCacheJobInfo
{
    public CacheRequestSpec SourceSpec { get; set; }
    public PreCacheJobInfoReply Status { get; set; }
}

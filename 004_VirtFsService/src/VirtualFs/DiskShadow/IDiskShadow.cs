using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Sentinel.Proto;
using VirtFsService.Api.DiskShadows.Models;
using VirtFsService.Common.Model;

namespace VirtFsService.VirtualFs.DiskShadow;

/// <summary>
/// A local disk file whose blocks a sentinel process reads from a remote store (SentinelDiskShadow).
/// </summary>
public interface IDiskShadow : IDisposable
{
    List<DiskShadowSpec> AssociatedShadowSpecs { get; set; }
    string BucketName { get; }
    string? HashKey { get; set; }
    string Id { get; }
    DiskShadowKinds Kind { get; }
    long LastModifiedTicks { get; set; }
    string LocalPath { get; }
    string Region { get; }
    string RemotePath { get; }
    long RemoteSize { get; set; }
    int SentinelPid { get; set; }
    int DiskCount { get; set; }
    void AddShadowToSentinel(DiskShadowSpec inputSpec);
    bool TransmitDelete(DiskShadowSpec inputSpec);
}

/// <summary>
/// The disk shadows in play and their pre-cache jobs (SentinelDiskShadowManager).
/// </summary>
public interface IDiskShadowManager
{
    ConcurrentDictionary<string, PreCacheJobInfo> RunningCacheJobs { get; }
    ulong RateLimitKbps { get; set; }
    bool Add(IDiskShadow shadow);
    void Add(DiskShadowSpec spec);
    bool Contains(string localPath);
    IDiskShadow? Get(string localPath);
    DiskShadowSpec? GetSpec(string localPath);
    bool Delete(string localPath);
    List<IDiskShadow> List();
    List<DiskShadowSpec> ListSpecs();
    Task<List<PreCacheJobInfoReply>> GetCacheJobs();
    Task<List<ShadowCacheInfo>> GetCacheInfo();
    Task<CacheBlocksReply> PreCacheBlocks(CacheRequestSpec spec, CancellationToken ct);
}

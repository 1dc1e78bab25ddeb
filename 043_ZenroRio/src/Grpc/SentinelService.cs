/*
 * Serves gRPC calls that start and track block pre-cache jobs and report memory cache statistics
 * for disk shadows. CacheBlocks finds a shadow by local path in the shadow manager, builds a list
 * of byte offsets and hands it to the file cache manager, which returns a job ID.
 * GetPreCacheJobInfo and GetPreCacheJobs read job models back from that same manager to report
 * progress, and SetRateLimit sets a single rate on it. GetShadowCacheInfo reads hit and miss
 * counts from each shadow's memory cache. An unknown path or job ID comes back as a reply with
 * Error set rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Grpc.Core;
using ZenroRio.DiskShadow;
using log4net;
using Newtonsoft.Json;
using BlockCacheReply = Sentinel.Proto.CacheBlocksReply;
using BlockCacheRequest = Sentinel.Proto.CacheBlocksRequest;
using ContainerStatMessage = Sentinel.Proto.ShadowCacheInfoMessage;
using ContainerStatReply = Sentinel.Proto.ShadowCacheInfoReply;
using PreCacheJobInfoMessage = Sentinel.Proto.PreCacheJobInfoMessage;
using PreCacheJobInfoReply = Sentinel.Proto.PreCacheJobInfoReply;
using PreCacheJobMessage = Sentinel.Proto.PreCacheJobMessage;
using PreCacheJobReply = Sentinel.Proto.PreCacheJobReply;
using RateLimitMessage = Sentinel.Proto.RateLimitMessage;
using RateLimitReply = Sentinel.Proto.RateLimitReply;
using SentinelGrpc = Sentinel.Proto.Sentinel;
using ShadowCacheInfo = Sentinel.Proto.ShadowCacheInfo;

namespace ZenroRio.Grpc;

/// <summary>
/// Both managers come from the constructor and are shared by every call; the handlers keep no
/// per-call state of their own.
/// </summary>
public class SentinelService(IDiskShadowManager manager, IFileCacheManager cacheManager) : SentinelGrpc.SentinelBase
{
    private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly IDiskShadowManager _diskShadowManager = manager;
    private readonly IFileCacheManager _cacheManager = cacheManager;

   /// <summary>
   /// GRPC handler to request block caching. Can be used to cache entire disks or select offsets as requested.
   /// </summary>
   /// <param name="request"></param>
   /// <param name="context"></param>
   /// <returns></returns>
    public override Task<BlockCacheReply> CacheBlocks(BlockCacheRequest request, ServerCallContext context)
    {
        Logger.Info("Got cache request: " + JsonConvert.SerializeObject(request));
        // Matches the shadow by local path ignoring case; if several shadows match, the first one
        // listed wins.
        var shadow = _diskShadowManager.List().FirstOrDefault(s => s.LocalPath.Equals(request.LocalPath, StringComparison.OrdinalIgnoreCase));

        if (shadow is null)
        {
            Logger.Warn("No disk shadow found for local path: " + request.LocalPath);

            // An unknown path is reported inside the reply with Error set, so the gRPC call itself
            // still succeeds.
            return Task.FromResult(new BlockCacheReply
            {
                Error = true, ErrorMessage = "No disk shadow found for local path: " + request.LocalPath
            });
        }

        Logger.Debug("Found shadow with local path: " + shadow.LocalPath + " to perform cache operation for.");
        var blockIds = new List<ulong>();

        // Without CacheAll, the requested block ids are used as given and in request order.
        if (!request.CacheAll)
        {
            blockIds = request.BlockIds.ToList();
        }
        else
        {
            Logger.Info($"Caching the entire disk: {request.LocalPath}. Size (bytes): {shadow.RemoteSize}.");

            //Pad the blocks offset list out to get the entire disk.
            for (ulong x = 0; x < (ulong) shadow.RemoteSize; x += (ulong) shadow.BlockSize)
            {
                // Ids are byte offsets stepping by the shadow's block size, so a partial last
                // block is still included: a 10 MiB disk with 4 MiB blocks yields 0, 4 MiB and 8
                // MiB.
                blockIds.Add(x);
            }

            if (request.BlockIds?.Any() == true)
            {
                // OrderBy is stable, so the requested offsets and the rest each stay ascending. A
                // requested id that is not a multiple of the block size is not in the list and is
                // not added.
                Logger.Debug("Reordering offsets to put requested blocks at the front of the list.");

                //Just reorder the list to put the requested offsets at the beginning.
                blockIds = blockIds.OrderBy(o => request.BlockIds.Contains(o) ? 0 : 1).ToList();
            }
        }

        // The third argument is false only when BandwidthLimitKbps is ulong.MaxValue; the limit
        // value itself is not passed to the job here.
        var jobId = _cacheManager.StartPreCache(shadow, blockIds, request.BandwidthLimitKbps != ulong.MaxValue);

        return Task.FromResult(new BlockCacheReply
        {
            Error = false, ErrorMessage = $"Cache process started for path: {request.LocalPath}. Size: {shadow.RemoteSize} bytes.", JobId = jobId
        });
    }
    
    //Rate limit a particular job, as specified by the job ID.
    public override Task<RateLimitReply> SetRateLimit(RateLimitMessage request, ServerCallContext context)
    {
        Logger.Info("Got rate limit request: " + JsonConvert.SerializeObject(request));
        // Sets one value on the shared cache manager without reading any job ID from the request;
        // the reply echoes the requested rate back.
        _cacheManager.RateLimitKbps = request.RateLimitKbps;
        Logger.Info($"Rate limit set to: {_cacheManager.RateLimitKbps} Kbps. Only jobs with rate limits will be affected.");

          return Task.FromResult(new RateLimitReply
          {
              RateLimitKbps = request.RateLimitKbps
          });
    }

    public override Task<PreCacheJobInfoReply> GetPreCacheJobInfo(PreCacheJobInfoMessage request, ServerCallContext context)
    {
        Logger.Info("Got pre-cache job info request: " + JsonConvert.SerializeObject(request));
        // A job ID the manager does not know yields null, which becomes an error reply below.
        var cacheModel = _cacheManager.GetCacheModel(request.JobId);
        
        if (cacheModel is null)
        {
            return Task.FromResult(new PreCacheJobInfoReply
            {
                Error = true, ErrorMessage = "No pre-cache job found for ID: " + request.JobId
            });
        }

        //Calculate the progress percentage.
        var progressPercent = Math.Round((double) cacheModel.CompletedOffsets.Count / cacheModel.Offsets.Count * 100, 2);

        // The progress above casts to double first so integer division does not truncate, then
        // rounds to two places: 1 of 3 offsets done gives 33.33. With no offsets and none done,
        // the division yields NaN.
        Logger.Info($"Pre-cache job info for ID: {request.JobId}. Progress: {progressPercent}%.");

        // Error and ErrorMessage come from the job's own error list, joined one message per line.
        return Task.FromResult(new PreCacheJobInfoReply
        {
            Error = cacheModel.Errors,
            ErrorMessage = string.Join(Environment.NewLine, cacheModel.ErrorMessages),
            Running = cacheModel.Running,
            ProgressPercent = (float) progressPercent,
            DiskPath = cacheModel.DiskShadow.LocalPath,
            RemoteKind = cacheModel.DiskShadow.Kind.ToString(),
            JobId = cacheModel.JobId,
            StartTime = cacheModel.StartTime.ToString(),
            EndTime = cacheModel.EndTime.ToString()
        });
    }

    public override Task<PreCacheJobReply> GetPreCacheJobs(PreCacheJobMessage request, ServerCallContext context)
    {
        Logger.Info("Got request to get pre-cache jobs: " + JsonConvert.SerializeObject(request));

        var preCacheModels = _cacheManager.GetCacheModels();

        Logger.Info($"Returning: {preCacheModels.Count} jobs.");

        PreCacheJobReply s = new();

        foreach (var model in preCacheModels)
        {
            Logger.Debug($"Returning job: {model.JobId}. Local path: {model.DiskShadow.LocalPath}. Running: {model.Running}.");
            // Repeats the single-job progress formula, but Error is always false and the message
            // is empty here, and RemotePath is added.
            s.JobList.Add(new PreCacheJobInfoReply
            {
                Error = false,
                ErrorMessage = "",
                Running = model.Running,
                JobId = model.JobId,
                ProgressPercent = (float) Math.Round((double) model.CompletedOffsets.Count / model.Offsets.Count * 100, 2),
                DiskPath = model.DiskShadow.LocalPath,
                RemotePath = model.DiskShadow.RemotePath,
                RemoteKind = model.DiskShadow.Kind.ToString(),
                StartTime = model.StartTime.ToString(),
                EndTime = model.EndTime.ToString()
            });
        }

        return Task.FromResult(s);
    }

    public override Task<ContainerStatReply> GetShadowCacheInfo(ContainerStatMessage request, ServerCallContext context)
    {
        var statReply = new ContainerStatReply();

        // One entry per listed shadow, each read from that shadow's memory cache.
        foreach (var s in _diskShadowManager.List())
        {
            // The size is bytes divided by 1024 twice: 536870912 bytes gives 512 MiB.
            statReply.ShadowCacheInfo.Add(new ShadowCacheInfo
            {
                LocalPath = s.LocalPath,
                CacheHits = s.MemCache.CacheHits,
                CacheMisses = s.MemCache.CacheMisses,
                CacheSizeMib = s.MemCache.MaxSizeBytes / 1024 / 1024
            });
        }

        return Task.FromResult(statReply);
    }
}

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using GrpcDotNetNamedPipes;
using log4net;
using Sentinel.Proto;
using VirtFsService.Api.DiskShadows.Models;
using VirtFsService.Common.Model;
using VirtFsService.Properties;

namespace VirtFsService.VirtualFs.DiskShadow;

public class SentinelDiskShadowManager : IDiskShadowManager, IDisposable
{
    private static readonly ILog Logger =
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private ulong _rateLimitKbps;
    private int _numPreCacheJobs = 0;
    private uint _priorityBoost;
    private readonly bool _advancedStreamContextHandling;
    private bool disposedValue;
    private readonly ReaderWriterLockSlim _sentinelLock = new();
    private readonly ConcurrentDictionary<string, IDiskShadow> _diskShadows =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<object, bool> _countedJobs =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by local path ignoring case, so only one tracked job per path is kept at a time.
    /// </summary>
    public ConcurrentDictionary<string, PreCacheJobInfo> RunningCacheJobs { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public ulong RateLimitKbps
    {
        get => _rateLimitKbps;
        set
        {
            _rateLimitKbps = value;
            // Setting the limit recomputes each job's share right away and pushes it to every
            // running sentinel process.
            UpdateRateLimits(new CacheRequestSpec { RateLimitKbps = value }, _numPreCacheJobs);
        }
    }

    public SentinelDiskShadowManager(ulong rateLimitKbps, uint priorityBoost, bool advancedStreamContextHandling)
    {
        // This goes through the setter, so building the manager already contacts any running
        // sentinel processes.
        RateLimitKbps = rateLimitKbps;
        _priorityBoost = priorityBoost;
        _advancedStreamContextHandling = advancedStreamContextHandling;
        Logger.Debug($"Rate limit set to: {RateLimitKbps} Kbps.");
    }

    public bool Add(IDiskShadow shadow)
    {
        return _diskShadows.TryAdd(shadow.LocalPath, shadow);
    }

    /// <summary>
    /// The write lock makes choosing a sentinel and adding to it one step, so two concurrent adds
    /// cannot both take the last free slot on one sentinel.
    /// </summary>
    public void Add(DiskShadowSpec spec)
    {
        // Are there any sentinels running that we could add this path to?
        _sentinelLock.EnterWriteLock();
        try
        {
            SentinelDiskShadow? sentinelDiskShadow = null;
            foreach(var val in _diskShadows.Values)
            {
                if(val is SentinelDiskShadow ssd)
                {
                    // A sentinel is full once DiskCount reaches the DisksPerSentinel setting; the
                    // first one below that limit is used.
                    if (ssd.DiskCount >= Settings.Default.DisksPerSentinel)
                    {
                        Logger.Debug($"Shadow: {ssd.DiskCount} is too high. Pid: {ssd.SentinelPid}.");
                        continue; // We can't add another shadow to this sentinel.
                    }

                    sentinelDiskShadow = ssd;
                    Logger.Debug($"Located existing sentinel with: {sentinelDiskShadow.DiskCount} " +
                                        $" disks under management. Adding spec to it.");
                    break;
                }
            }

            // Found a sentinel we can add this path to.
            if (sentinelDiskShadow != null)
            {
                sentinelDiskShadow.AddShadowToSentinel(spec);
                return;
            }

            Logger.Debug($"Couldn't find a sentinel for: {spec.LocalPath} with enough free slots. Running new sentinel.");
            IDiskShadow? shadow = null;
            try
            {
                shadow = new SentinelDiskShadow(spec, _advancedStreamContextHandling);
                // The dictionary key is the local path of the spec that started the sentinel, or
                // that path with the sentinel PID appended when it is still the key of an older
                // sentinel. Later paths served by the same sentinel are found only through
                // AssociatedShadowSpecs.
                if (!_diskShadows.TryAdd(shadow.LocalPath, shadow))
                {
                    _diskShadows.TryAdd($"{shadow.LocalPath}|{shadow.SentinelPid}", shadow);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Error when creating disk shadow for path: {spec.LocalPath}. Error: {e.Message}");
                throw;
            }

            // Boost priority.
            if (_priorityBoost > 0u)
            {
                // Higher priority should allow the our sentinel I/O request to use up more of the host bandwidth 
                // when handling cache related operations. If you object to the potential for the I/O
                // operations to steal all your bandwidth, then don't enable this option.
                try
                {
                    Logger.Debug($"Boosting priority of sentinel: {shadow.SentinelPid} by: {_priorityBoost}.");

                    // Any boost above 2 is capped at 2, and the cap is stored, so it holds for
                    // later adds. 1 maps to AboveNormal and 2 to High.
                    if (_priorityBoost > 2)
                    {
                        Logger.Debug($"Priority boost is: {_priorityBoost}. Setting to 2.");
                        _priorityBoost = 2;
                    }

                    var proc = Process.GetProcessById(shadow.SentinelPid);
                    if (_priorityBoost == 1)
                    {
                        proc.PriorityClass = ProcessPriorityClass.AboveNormal;
                    }
                    else
                    {
                        proc.PriorityClass = ProcessPriorityClass.High;
                    }
                }
                catch (Exception e)
                {
                    // A failed boost is only logged; the shadow stays registered.
                    Logger.Error($"Failed to boost priority of sentinel: {shadow.SentinelPid}. Error: {e}");
                }
            }
        }
        finally
        {
            _sentinelLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Contains, Get and GetSpec search every sentinel's spec list, ignoring case, without taking
    /// _sentinelLock. They work on a snapshot of the dictionary values.
    /// </summary>
    public bool Contains(string localPath)
    {
        // Now we are over all the disk shadows in the manager.
        var shadows = _diskShadows.Values.ToList();
        foreach (var shadow in shadows)
        {
            // Now we are looking at the associated shadows for a specific disk shadow.
            foreach (var distinctShadow in shadow.AssociatedShadowSpecs)
            {
                if (distinctShadow.LocalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public IDiskShadow? Get(string localPath)
    {
        var shadows = _diskShadows.Values.ToList();
        foreach (var shadow in shadows)
        {
            foreach (var associatedShadow in shadow.AssociatedShadowSpecs)
            {
                if (associatedShadow.LocalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase))
                {
                    return shadow;
                }
            }
        }

        return null;
    }

    public DiskShadowSpec? GetSpec(string localPath)
    {
        var shadows = _diskShadows.Values.ToList();
        foreach (var shadow in shadows)
        {
            foreach (var associatedShadow in shadow.AssociatedShadowSpecs)
            {
                if (associatedShadow.LocalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase))
                {
                    return associatedShadow;
                }
            }
        }

        return null;
    }

    public bool Delete(string localPath)
    {
        _sentinelLock.EnterWriteLock();
        try
        {
            SentinelDiskShadow? sentinel = null;
            DiskShadowSpec? matchingAssociatedShadow = null;
            // The search does not stop at the first hit, so if a path somehow appears more than
            // once, the last match wins.
            var list = List();

            Logger.Debug($"Attempting to locate path: {localPath} among: {list.Count} disk shadows " +
                                $"and their associated shadows.");

            foreach (var shadow in list)
            {
                foreach (var associatedShadow in shadow.AssociatedShadowSpecs)
                {
                    Logger.Debug($"Found associated shadow. Path: {associatedShadow.LocalPath}.");
                    if (associatedShadow.LocalPath.Equals(localPath, StringComparison.OrdinalIgnoreCase))
                    {
                        if (shadow is SentinelDiskShadow)
                        {
                            matchingAssociatedShadow = associatedShadow;
                            sentinel = shadow as SentinelDiskShadow;
                        }

                    }
                }
            }

            if (matchingAssociatedShadow == null)
            {
                Logger.Debug($"Didn't find associated disk shadow for path: {localPath}.");
                return false;
            }

            Logger.Debug($"Matching associated spec found. Transmitting delete for path: " +
                                $"{matchingAssociatedShadow.LocalPath}.");

            // Transmit the delete to the sentinel at the correct location and move on after.
            sentinel.TransmitDelete(matchingAssociatedShadow);

            // The sentinel process is shut down only when its last path has been removed.
            if (sentinel.AssociatedShadowSpecs.Count == 0)
            {
                // No more shadows are associated with this sentinel, so we can clean it up.
                Logger.Debug($"Cleaning up ZenroRio process as there are no more associated disk shadows.");
                sentinel?.Dispose();

                Logger.Debug($"Shadow disposed. Removing from list.");
                // The sentinel is removed under the key it was stored with, which may differ from
                // the path just deleted.
                var key = _diskShadows.FirstOrDefault(kv => ReferenceEquals(kv.Value, sentinel)).Key;
                var result = key != null && _diskShadows.TryRemove(key, out _);
                
                Logger.Debug($"Removal from shadow list result: {result}.");
            }

            return true;
        }
        finally
        {
            _sentinelLock.ExitWriteLock();
        }
    }

    public void Dispose()
    {
        Dispose(true);
    }

    public List<IDiskShadow> List()
    {
        return _diskShadows.Values.ToList();
    }

    public List<DiskShadowSpec> ListSpecs()
    {
        var ret = new List<DiskShadowSpec>();
        _sentinelLock.EnterReadLock();
        try
        {
            foreach (var shadow in this._diskShadows.Values)
            {
                foreach (var spec in shadow.AssociatedShadowSpecs)
                {
                    ret.Add(spec);
                }
            }

            return ret;

        }
        finally
        {
            _sentinelLock.ExitReadLock();
        }
    }

    // Off Windows a process is named after the file it was started from, so a sentinel started as
    // ZenroRio.exe (as RunSentinel starts it) is named ZenroRio.exe there; and its pipe is the socket
    // CoreFxPipe_ZenroRio_<pid> in its own temp folder, so only those whose pipe is in ours can be
    // reached (a connection to a pipe that isn't there waits for it).
    private static Process[] RunningSentinels() => Process.GetProcessesByName("ZenroRio").Concat(Process.GetProcessesByName("ZenroRio.exe"))
        .Where(p => OperatingSystem.IsWindows() || File.Exists(Path.Combine(Path.GetTempPath(), $"CoreFxPipe_ZenroRio_{p.Id}"))).ToArray();

    public async Task<List<PreCacheJobInfoReply>> GetCacheJobs()
    {
        // Every process named ZenroRio on the machine is queried, including ones this manager did
        // not start. Each is reached on the pipe named after its PID.
        var runningSentinels = RunningSentinels().ToList();
        var ret = new List<PreCacheJobInfoReply>();
        
        foreach (var proc in runningSentinels)
        {
            var client = BuildSentinelClient(proc.Id);
            var response = await client.GetPreCacheJobsAsync(new PreCacheJobMessage());
            ret.AddRange(response.JobList);
        }

        return ret;
    }

    public async Task<List<ShadowCacheInfo>> GetCacheInfo()
    {
        var runningSentinels = RunningSentinels().ToList();
        var ret = new List<ShadowCacheInfo>();

        foreach (var proc in runningSentinels)
        {
            var client = BuildSentinelClient(proc.Id);
            var response = await client.GetShadowCacheInfoAsync(new ShadowCacheInfoMessage());
            foreach (var reply in response.ShadowCacheInfo)
            {
                ret.Add(reply);
            }
        }

        return ret;
    }

    /// <summary>
    /// Pre-caches blocks into a VirtualFS disk shadow.
    /// </summary>
    /// <remarks>
    /// Queries all active disk shadows for a matching Local Path and forwards request to the matching sentinel process.
    /// </remarks>
    /// <param name="spec">
    ///     The cache specification to use. Use preferences from this object into the shadow.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<CacheBlocksReply> PreCacheBlocks(CacheRequestSpec spec, CancellationToken ct)
    {

        IDiskShadow? shadow = Get(spec.LocalPath);
        
        if(shadow == null)
        {
            Logger.Debug($"Disk shadow does not exist for local path: {spec.LocalPath}");
            return new CacheBlocksReply
            {
                Error = true,
                ErrorMessage = "Disk shadow does not exist for local path: " + spec.LocalPath + "."
            };
        }
        var procId = shadow.SentinelPid;
        
        if(procId == 0)
        {
            Logger.Debug($"Sentinel process not found for local path: {spec.LocalPath}");
            return new CacheBlocksReply
            {
                Error = true,
                ErrorMessage = "Couldn't locate sentinel PID for path: " + spec.LocalPath + "."
            };
        }

        var client = BuildSentinelClient(procId);
        // newJobCount stays at the current count unless this job is counted as rate-limited below.
        int newJobCount = _numPreCacheJobs;
        bool counted = false;

        // spec.RateLimitKbps of ulong.MaxValue opts a job out of the shared limit. Otherwise a
        // nonzero global limit replaces the requested value.
        if (RateLimitKbps > 0 && spec.RateLimitKbps != ulong.MaxValue)
        { 
            Logger.Debug($"Rate limit enabled for cache job. Setting rate limit to be: {RateLimitKbps} Kbps.");
            spec.RateLimitKbps = RateLimitKbps;
            counted = true;
        }
        else
        {
            Logger.Debug("No rate limit will be set for cache job.");
        }

        var request = new CacheBlocksRequest
        {
            CacheAll = spec.CacheAllBlocks,
            LocalPath = spec.LocalPath,
            BandwidthLimitKbps = spec.RateLimitKbps
        };

        if (spec.Offsets == null)
        {
            spec.Offsets = new List<ulong>();
        }

        request.BlockIds.AddRange(spec.Offsets);

        var initialResponse = await client.CacheBlocksAsync(request, null, null, ct);
        
        if (initialResponse.Error)
        {
            // Just exit if there was a connectivity problem, or if cache request wasn't accepted.
            Logger.Error($"Failed to pre-cache blocks for path: {spec.LocalPath}. Error: {initialResponse.ErrorMessage}.");
            return initialResponse;
        }
        // A job is counted as limited when the global limit was applied to it above. Counted specs
        // are recorded so the completion check in MonitorPreCacheJobAsync keeps increments and
        // decrements paired.
        if(counted)
        {
            // There's a rate limit in effect. We need to account for this by decrementing bandwidth
            // once this job has completed.
            _countedJobs.TryAdd(spec, true);
            newJobCount = Interlocked.Increment(ref _numPreCacheJobs);
            Logger.Debug($"Updated number of pre-cache jobs to: {newJobCount}.");
            // UpdateRateLimits overwrites spec.RateLimitKbps with the per-job share, such as 1000
            // Kbps over 4 jobs giving 250. The completion check therefore does not compare the two
            // values.
            UpdateRateLimits(spec, newJobCount);
        }

        // Periodically update from the cache job in the background, tracking statistics
        // and progress.
        _ = MonitorPreCacheJobAsync(spec, initialResponse.JobId, client).ContinueWith(t =>
        {
            Logger.Error($"Monitoring pre-cache job for path: {spec.LocalPath} failed. Error: {t.Exception?.GetBaseException().Message}");
            RunningCacheJobs.TryRemove(spec.LocalPath, out _);
            if (_countedJobs.TryRemove(spec, out _))
            {
                DecrementAndUpdateRateLimits(new CacheRequestSpec { LocalPath = spec.LocalPath });
            }
        }, TaskContinuationOptions.OnlyOnFaulted);
        return initialResponse;
    }

    /// <summary>
    /// Decreases the running pre-cache job count.
    /// </summary>
    /// <remarks> Sets limits if a rate limit is in effect. </remarks>
    /// <param name="spec">cache request spec.</param>
    private void DecrementAndUpdateRateLimits(CacheRequestSpec spec)
    {
        // The decrement is atomic so that monitors finishing at the same time each lower the count
        // exactly once.
        var value = Interlocked.Decrement(ref _numPreCacheJobs);

        Logger.Debug($"Job count decremented to {value}.");

        if(RateLimitKbps > 0)
        { 
            UpdateRateLimits(spec, value);
        }
    }

    public async Task MonitorPreCacheJobAsync(
        CacheRequestSpec cacheSpec, 
        string jobId, 
        Sentinel.Proto.Sentinel.SentinelClient client)
    {
        var jobInfoReply = await client.GetPreCacheJobInfoAsync(new PreCacheJobInfoMessage { JobId = jobId });
        var jobInfo = jobInfoReply;
        RunningCacheJobs.TryAdd(cacheSpec.LocalPath, new PreCacheJobInfo
        {
            SourceSpec = cacheSpec,
            Status = jobInfo
        });

        // Every 5s, poll the job info and update progress. Once finished, exit.
        while (jobInfo.Running)
        {
            await Task.Delay(5000);
            jobInfoReply = await client.GetPreCacheJobInfoAsync(new PreCacheJobInfoMessage { JobId = jobId });
            jobInfo = jobInfoReply;
            Logger.Debug($"Job for local path: {cacheSpec.LocalPath}. " +
                                $"ID: {jobId}. Progress: {jobInfo.ProgressPercent}% complete.");

            RunningCacheJobs.AddOrUpdate(
                cacheSpec.LocalPath, new PreCacheJobInfo
                {
                    SourceSpec = cacheSpec, Status = jobInfo
                },
                (key, existingVal) =>
                {
                    // Only the progress figure is copied into the existing entry; its other status
                    // fields keep their first-seen values.
                    existingVal.Status.ProgressPercent = jobInfo.ProgressPercent;
                    return existingVal;
                });
        }

        // The entry is removed by path, which also removes a newer entry for the same path if one
        // replaced this one.
        RunningCacheJobs.TryRemove(cacheSpec.LocalPath, out _);

        // Job is no longer running.

        // Do we need to decrement the rate limit?
        if (_countedJobs.TryRemove(cacheSpec, out _))
        {
            Logger.Info($"Pre-cache job completed for path: {cacheSpec.LocalPath}. Decrementing job count.");
            DecrementAndUpdateRateLimits(new CacheRequestSpec { LocalPath = cacheSpec.LocalPath });
        }
        else
        {
            Logger.Info($"Pre-cache job completed for path: {cacheSpec.LocalPath}.");
        }
    }

    private void UpdateRateLimits(CacheRequestSpec spec, int jobCount)
    {
        Logger.Debug($"Calculating rate limit based on {jobCount} currently running jobs and {RateLimitKbps} Kbps value.");
        // A count of 0 gives the full limit and avoids dividing by zero. Integer division rounds
        // down, for example 1000 over 3 jobs gives 333 each.
        spec.RateLimitKbps = jobCount == 0 ? RateLimitKbps : RateLimitKbps / (ulong)jobCount;
        Logger.Debug($"The rate limit will be set to: {spec.RateLimitKbps}.");

        // One value is sent to every sentinel on the machine, not only those running limited jobs.
        UpdateSentinelRateLimits(spec.RateLimitKbps);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposedValue) return;

        if (disposing) List().ForEach(s =>
        {
            (s as IDisposable)?.Dispose();
        });

        disposedValue = true;
    }

    protected void UpdateSentinelRateLimits(ulong newRateLimitKbps)
    {
        Logger.Debug($"Updating sentinel rate limit to {newRateLimitKbps} Kbps for all running sentinel processes.");
        var runningSentinels = RunningSentinels();
        Logger.Debug($"Found: {runningSentinels.Length} sentinel processes.");

        foreach (var sentinelProc in runningSentinels)
        {
            try
            {
                var client = BuildSentinelClient(sentinelProc.Id);
                var response = client.SetRateLimit(new RateLimitMessage
                {
                    RateLimitKbps = newRateLimitKbps,
                });

                // A sentinel that echoes back a different limit is logged as failed but not
                // retried.
                if(response.RateLimitKbps != newRateLimitKbps)
                {
                    Logger.Error($"Failed to set rate limit. Check Sentinel process: {sentinelProc.Id} for errors.");
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to update rate limit for sentinel with PID: {sentinelProc.Id}. Error: {e}");
            }
        }
    }
    private static Sentinel.Proto.Sentinel.SentinelClient BuildSentinelClient(int procId)
    {
        // The pipe name depends on the PID convention "ZenroRio_<pid>" that each sentinel listens
        // on. Each call opens a new channel.
        var pipeName = $"ZenroRio_{procId}";
        var channel = new NamedPipeChannel(".", pipeName);
        var client = new Sentinel.Proto.Sentinel.SentinelClient(channel);
        return client;
    }
}

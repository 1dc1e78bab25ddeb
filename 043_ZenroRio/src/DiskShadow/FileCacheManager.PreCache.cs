using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZenroRio.DiskShadow
{
    /// <summary>
    /// Pre-cache jobs: each reads its shadow's blocks at the given offsets, which puts them in the
    /// file cache.
    /// </summary>
    public partial class FileCacheManager
    {
        private readonly ConcurrentDictionary<string, PreCacheModel> _cacheModels = new();

        public ulong RateLimitKbps { get; set; }

        public string StartPreCache(IDiskShadow shadow, List<ulong> offsets, bool rateLimited)
        {
            var model = new PreCacheModel
            {
                DiskShadow = shadow,
                Offsets = offsets,
                CompletedOffsets = new List<ulong>(),
                StartTime = DateTime.Now,
                Running = true,
                JobId = Guid.NewGuid().ToString()
            };
            _cacheModels[model.JobId] = model;
            Logger.Info($"Pre-cache job {model.JobId} started for {shadow.LocalPath}: {offsets.Count} blocks. Rate limited: {rateLimited}.");
            Task.Run(() => RunPreCache(model, rateLimited));

            return model.JobId;
        }

        public PreCacheModel GetCacheModel(string jobId) =>
            jobId != null && _cacheModels.TryGetValue(jobId, out var model) ? model : null;

        public List<PreCacheModel> GetCacheModels() => _cacheModels.Values.ToList();

        /// <summary>
        /// How long to wait so that bytesRead over elapsed stays within RateLimitKbps (kilobits
        /// per second); zero when no limit is set or the job is behind its allowance.
        /// </summary>
        public TimeSpan RateLimitDelay(long bytesRead, TimeSpan elapsed)
        {
            var limit = RateLimitKbps;
            if (limit == 0)
            {
                return TimeSpan.Zero;
            }

            var due = TimeSpan.FromSeconds(bytesRead * 8.0 / (limit * 1000.0));
            return due > elapsed ? due - elapsed : TimeSpan.Zero;
        }

        private void RunPreCache(PreCacheModel model, bool rateLimited)
        {
            var watch = Stopwatch.StartNew();
            long bytesRead = 0;
            foreach (var offset in model.Offsets)
            {
                try
                {
                    var results = model.DiskShadow.Read((long)offset, model.DiskShadow.BlockSize);
                    bytesRead += results.ReadCount;
                    model.CompletedOffsets.Add(offset);
                }
                catch (Exception e)
                {
                    Logger.Error($"Pre-cache job {model.JobId} failed to read offset {offset}. Error: {e}");
                    model.Errors = true;
                    model.ErrorMessages.Add($"Offset {offset}: {e.Message}");
                }

                if (rateLimited)
                {
                    Thread.Sleep(RateLimitDelay(bytesRead, watch.Elapsed));
                }
            }

            model.EndTime = DateTime.Now;
            model.Running = false;
            Logger.Info($"Pre-cache job {model.JobId} finished: {model.CompletedOffsets.Count} of {model.Offsets.Count} blocks, {bytesRead} bytes.");
        }
    }
}

using GrpcDotNetNamedPipes;
using Sentinel.Proto;
using ZenroRio.DiskShadow;
using Xunit;

namespace ZenroRio.Tests;

public class ProgramTests
{
    [Fact]
    public void Stdin_protocol_creates_answers_for_and_deletes_a_cifs_shadow()
    {
        var remote = Sentinel.TempFile(3_000_000);
        using var sentinel = new Sentinel();

        Assert.Equal("2097152", sentinel.Ask("blocksize"));
        Assert.Equal($"Remote path read was: {remote}.", sentinel.Ask(Sentinel.CifsSpec(remote, @"C:\Shadows\Disk.vhd")));
        Assert.Equal("3000000", sentinel.Ask(@"size:C:\Shadows\Disk.vhd"));
        Assert.Equal(DiskShadowHelper.CalculateHash(remote), sentinel.Ask(@"cachekey:c:\shadows\disk.vhd"));
        Assert.Equal("True", sentinel.Ask(@"delete:C:\Shadows\Disk.vhd"));
        Assert.Equal("False", sentinel.Ask(@"delete:C:\Shadows\Disk.vhd"));

        sentinel.Process.StandardInput.WriteLine("quit");
        Assert.True(sentinel.Process.WaitForExit(30_000));
        Assert.Equal(0, sentinel.Process.ExitCode);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"CoreFxPipe_ZenroRio_{sentinel.Process.Id}")));
    }

    [Fact]
    public void Bad_specs_answer_an_error_line_or_exit_160()
    {
        using var sentinel = new Sentinel();
        Assert.StartsWith("error:", sentinel.Ask(Sentinel.CifsSpec("/nonexistent/" + Guid.NewGuid(), "x")));
        Assert.StartsWith("error:", sentinel.Ask("{not json"));
        // A backing of an unknown kind is left out of a composite; the others serve it.
        var remote = Sentinel.TempFile(3_000_000);
        var backing = Newtonsoft.Json.JsonConvert.DeserializeObject<DiskShadowSpec>(Sentinel.CifsSpec(remote, "c.vhd"))!;
        var composite = new DiskShadowSpec { Kind = "composite", LocalPath = "c.vhd", LastModifiedTicks = 42, BackingList = [backing, new DiskShadowSpec { Kind = "nfs", RemotePath = remote }] };
        Assert.Equal("Remote path read was: .", sentinel.Ask(Newtonsoft.Json.JsonConvert.SerializeObject(composite)));
        Assert.Equal("3000000", sentinel.Ask("size:c.vhd"));

        sentinel.Process.StandardInput.WriteLine("{\"Kind\":\"s3\",\"LocalPath\":\"x\"}");
        Assert.True(sentinel.Process.WaitForExit(30_000));
        Assert.Equal(160, sentinel.Process.ExitCode);
    }

    [Fact]
    public async Task Grpc_over_the_pipe_reports_caches_and_follows_a_pre_cache_job()
    {
        var remote = Sentinel.TempFile(5_000_000);
        using var sentinel = new Sentinel();
        sentinel.Ask(Sentinel.CifsSpec(remote, "/shadows/grpc.vhd"));
        var client = new global::Sentinel.Proto.Sentinel.SentinelClient(new NamedPipeChannel(".", $"ZenroRio_{sentinel.Process.Id}"));

        var info = await client.GetShadowCacheInfoAsync(new ShadowCacheInfoMessage());
        Assert.Equal("/shadows/grpc.vhd", Assert.Single(info.ShadowCacheInfo).LocalPath);

        var missing = await client.CacheBlocksAsync(new CacheBlocksRequest { LocalPath = "/shadows/none.vhd" });
        Assert.True(missing.Error);

        Assert.Equal(64UL, (await client.SetRateLimitAsync(new RateLimitMessage { RateLimitKbps = 64 })).RateLimitKbps);

        var started = await client.CacheBlocksAsync(new CacheBlocksRequest
        {
            LocalPath = "/SHADOWS/GRPC.VHD", CacheAll = true, BandwidthLimitKbps = ulong.MaxValue
        });
        Assert.False(started.Error, started.ErrorMessage);

        PreCacheJobInfoReply job;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        do
        {
            await Task.Delay(200);
            job = await client.GetPreCacheJobInfoAsync(new PreCacheJobInfoMessage { JobId = started.JobId });
        } while (job.Running && DateTime.UtcNow < deadline);

        Assert.False(job.Running);
        Assert.False(job.Error, job.ErrorMessage);
        Assert.Equal(100f, job.ProgressPercent);
        Assert.Equal("Cifs", job.RemoteKind);
        Assert.Equal(started.JobId, Assert.Single((await client.GetPreCacheJobsAsync(new PreCacheJobMessage())).JobList).JobId);
        Assert.True((await client.GetPreCacheJobInfoAsync(new PreCacheJobInfoMessage { JobId = "nope" })).Error);
    }
}

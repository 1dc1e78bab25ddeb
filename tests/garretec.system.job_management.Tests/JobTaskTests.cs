using garretec.system.job_management;
using Xunit;

namespace garretec.system.job_management.Tests;

public class JobTaskTests
{
    // Final statuses are set by the task or by its continuation: wait the way PackageCreator.Wait does, until Done.
    private static void WaitDone(Job job)
    {
        var until = DateTime.Now.AddSeconds(20);
        while (!job.Done && DateTime.Now < until) Thread.Sleep(10);
        Assert.True(job.Done, $"job still '{job.JobStatus}'");
    }

    private class Item { public string Name = ""; }
    private class Slot { public bool Busy; }

    [Fact]
    public async Task TwoJobsShareOneResource_EachAcquiresActsAndReleases()
    {
        var slot = new Slot();
        int inUse = 0, maxInUse = 0, released = 0;
        var jobTask = new JobTask<Item, Slot>
        {
            AcquireResource = _ => { if (slot.Busy) return null; slot.Busy = true; return slot; },
            ReleaseResource = s => { s.Busy = false; released++; },
            PollResourceIntervalMs = 10,
            Action = (s, item, job) =>
            {
                maxInUse = Math.Max(maxInUse, Interlocked.Increment(ref inUse));
                Thread.Sleep(50);
                Interlocked.Decrement(ref inUse);
                return new Job { Name = item.Name, ExitCode = 7 };
            },
        };

        var a = jobTask.RunAsync(new Item { Name = "a" });
        var b = jobTask.RunAsync(new Item { Name = "b" });
        await a.Task!; await b.Task!;

        Assert.All(new[] { a, b }, j => Assert.Equal(JobStatus.Successful, j.JobStatus));
        Assert.Equal(("a", 7), (a.Name, a.ExitCode));
        Assert.NotNull(a.Id);
        Assert.NotNull(a.End);
        Assert.Equal(1, maxInUse);
        Assert.Equal(2, released);
        Assert.False(slot.Busy);
    }

    [Fact]
    public async Task FailingAction_IsUndoneReleasedAndRetriedUpToMaxRetries()
    {
        int attempts = 0, undos = 0, releases = 0;
        var jobTask = new JobTask<Item, Slot>
        {
            AcquireResource = _ => new Slot(),
            ReleaseResource = _ => releases++,
            Action = (_, _, _) => { attempts++; throw new InvalidOperationException("boom"); },
            UndoAction = (_, _, _) => undos++,
            MaxRetries = 2,
        };

        var job = jobTask.RunAsync(new Item());
        await job.Task!;

        Assert.Equal(JobStatus.Failed, job.JobStatus);
        Assert.Equal("failed with 'InvalidOperationException' 'boom'", job.Message);
        Assert.Equal((3, 3, 3, 2), (attempts, undos, releases, job.Retries));
    }

    [Fact]
    public async Task NoResource_FailsAtOnceWithoutPolling_AndIsCancelledWhilePolling()
    {
        var once = new JobTask<Item, Slot> { AcquireResource = _ => null };
        var job = once.RunAsync(new Item());
        await job.Task!;
        Assert.Equal(JobStatus.Failed, job.JobStatus);
        Assert.Equal("failed, could not acquire resource", job.Message);

        var polling = new JobTask<Item, Slot> { AcquireResource = _ => null, PollResourceIntervalMs = 10 };
        var cts = new CancellationTokenSource(200);
        var waiting = polling.RunAsync(new Item(), cts);
        WaitDone(waiting);
        Assert.Equal(JobStatus.Cancelled, waiting.JobStatus);
    }

    [Fact]
    public async Task ActionTimeout_CancelsTheJobWithoutRunningTheActionAgain()
    {
        int attempts = 0;
        var jobTask = new JobTask<Item, Slot>
        {
            Action = (_, _, _) => { Interlocked.Increment(ref attempts); return new Job { Id = Guid.NewGuid() }; },
            ActionStatus = (_, _, o) => new Job { Id = o.InnerJob!.Id, JobStatus = JobStatus.Running },
            PollActionStatusIntervalMs = 10,
            ActionTimeoutMs = 200,
            MaxRetries = 2,
        };

        var job = jobTask.RunAsync(new Item(), new CancellationTokenSource());
        await job.Task!;

        Assert.Equal(JobStatus.Cancelled, job.JobStatus);
        Assert.Equal(1, attempts);
    }

    [Fact]
    public void AlreadyCancelledSource_EndsTheJobCancelled()
    {
        var cts = new CancellationTokenSource();
        cts.Cancel();
        var job = new JobTask<Item, Slot>().RunAsync(new Item(), cts);

        WaitDone(job);
        Assert.Equal(JobStatus.Cancelled, job.JobStatus);
    }

    [Theory]
    [InlineData(JobStatus.Complete, JobStatus.Successful)]
    [InlineData(JobStatus.Error, JobStatus.Failed)]
    [InlineData(JobStatus.Cancel, JobStatus.Cancelled)]
    public async Task ActionStatus_IsPolledUntilTheInnerJobIsDone_AndItsStatusCarriedOut(JobStatus innerEnd, JobStatus outer)
    {
        int polls = 0;
        var jobTask = new JobTask<Item, Slot>
        {
            Action = (_, _, _) => new Job { Id = Guid.NewGuid(), JobStatus = JobStatus.Syncing },
            ActionStatus = (_, _, o) => new Job { Id = o.InnerJob!.Id, JobStatus = ++polls < 3 ? JobStatus.Running : innerEnd },
            PollActionStatusIntervalMs = 10,
        };

        var job = jobTask.RunAsync(new Item());
        await job.Task!;

        Assert.Equal(3, polls);
        Assert.Equal(outer, job.JobStatus);
        Assert.True(job.Done);
    }

    [Fact]
    public void StatusNamesCallersUse_StandForTheirState()
    {
        Assert.False(new Job { JobStatus = JobStatus.Syncing }.Done);
        Assert.All(new[] { JobStatus.Complete, JobStatus.Success, JobStatus.Succeeded, JobStatus.Error, JobStatus.Cancel },
            s => Assert.True(new Job { JobStatus = s }.Done));
        Assert.Equal("Successful", JobStatus.Complete.ToString());
    }

    [Fact]
    public void Batch_RerunsFailedItemsUpToMaxTries_ThenSumsUpItsChildren()
    {
        var tries = new Dictionary<string, int>();
        BatchJobTask<Item, Slot> Batch(int failuresOfBad) => new()
        {
            MaxTries = 1,
            JobTask = new JobTask<Item, Slot>
            {
                Action = (_, item, _) =>
                {
                    lock (tries) tries[item.Name] = tries.GetValueOrDefault(item.Name) + 1;
                    if (item.Name == "bad" && tries[item.Name] <= failuresOfBad) throw new Exception("bad item");
                    return null;
                },
            },
        };
        var items = new List<Item> { new() { Name = "a" }, new() { Name = "b" }, new() { Name = "bad" } };

        var recovered = Batch(1).RunAsync(items);
        WaitDone(recovered);
        Assert.Equal(JobStatus.Successful, recovered.JobStatus);
        Assert.Equal(2, tries["bad"]);

        tries.Clear();
        var failed = Batch(5).RunAsync(items);
        WaitDone(failed);
        Assert.Equal(JobStatus.Failed, failed.JobStatus);
        Assert.Equal((1, 2), (tries["a"], tries["bad"]));
        var report = failed.BatchReport(new System.Text.StringBuilder(), "Success").ToString();
        Assert.Contains("Total:3 Pending:0 Running:0 Successful:2 Failed:1 Cancelled:0", report);
        Assert.Equal(2, report.Split("Primary Job").Length - 1);
    }

    [Fact]
    public async Task Batch_TaskEndsAfterTheFinalStatusAndAfter()
    {
        var afterRan = false;
        var batchJobTask = new BatchJobTask<Item, Slot>
        {
            After = _ => { Thread.Sleep(300); afterRan = true; },
        };

        var batch = batchJobTask.RunAsync([new Item { Name = "a" }]);
        await batch.Task!;

        Assert.Equal(JobStatus.Successful, batch.JobStatus);
        Assert.True(afterRan);
    }
}

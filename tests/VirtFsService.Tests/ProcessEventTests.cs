using System.Collections.Concurrent;
using System.Diagnostics;
using VirtFsService.Api;
using VirtFsService.Notification;
using Xunit;

namespace VirtFsService.Tests;

public class ProcessEventTests
{
    [Fact]
    public void TheCbfsMonitorTellsOfAProcessStartedAndEndedOnceACapIsInPlay()
    {
        var capManager = new CapManager();
        var monitor = new CallbackProcessMonitorManager(capManager);
        var changes = new BlockingCollection<ProcessChange>();
        monitor.ProcessChanged += (_, e) => e.ProcessChanges.ForEach(changes.Add);
        monitor.Start();
        try
        {
            Assert.True(monitor.IsStarted);
            // The filter is engaged only once a cap is in play.
            capManager.CapList["/caps/app.cap"] = new ActiveCapInfo { CapFilePath = "/caps/app.cap" };
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!monitor.IsActive && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
            Assert.True(monitor.IsActive);

            using var process = Process.Start("sleep", "1");
            var seen = new List<ProcessChange>();
            while (!seen.Any(c => c.Id == process.Id && c.Type == ProcessChangeType.Destroyed)
                   && changes.TryTake(out var change, TimeSpan.FromSeconds(10)))
            {
                seen.Add(change);
            }

            var created = Assert.Single(seen, c => c.Id == process.Id && c.Type == ProcessChangeType.Created);
            Assert.Equal("sleep", created.Name);
            Assert.Equal(Process.GetCurrentProcess().SessionId, created.SessionId);
            Assert.Single(seen, c => c.Id == process.Id && c.Type == ProcessChangeType.Destroyed);
        }
        finally
        {
            monitor.Stop();
        }
        Assert.False(monitor.IsActive);
    }
}

using System.Collections.Concurrent;
using System.Diagnostics;
using VirtFsService.Api;
using VirtFsService.Notification;
using Xunit;

namespace VirtFsService.Tests;

public class ProcessMonitorRestartTests
{
    [Fact]
    public void TheCbfsMonitorStoppedAndStartedAgainTellsOfAProcessStartOnce()
    {
        var capManager = new CapManager();
        capManager.CapList["/caps/app.cap"] = new ActiveCapInfo { CapFilePath = "/caps/app.cap" };
        var monitor = new CallbackProcessMonitorManager(capManager);
        var changes = new BlockingCollection<ProcessChange>();
        monitor.ProcessChanged += (_, e) => e.ProcessChanges.ForEach(changes.Add);
        try
        {
            monitor.Start();
            WaitUntilActive(monitor);
            monitor.Stop();
            monitor.Start();
            WaitUntilActive(monitor);

            using var process = Process.Start("sleep", "1");
            process.WaitForExit();
            // Other processes on the machine keep the events coming, so the wait has a deadline.
            var seen = new List<ProcessChange>();
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (DateTime.UtcNow < deadline)
            {
                if (changes.TryTake(out var change, TimeSpan.FromMilliseconds(100)))
                {
                    seen.Add(change);
                }
            }

            Assert.Single(seen, c => c.Id == process.Id && c.Type == ProcessChangeType.Created);
            Assert.Single(seen, c => c.Id == process.Id && c.Type == ProcessChangeType.Destroyed);
        }
        finally
        {
            monitor.Stop();
        }
    }

    private static void WaitUntilActive(CallbackProcessMonitorManager monitor)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!monitor.IsActive && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
        }
        Assert.True(monitor.IsActive);
    }
}

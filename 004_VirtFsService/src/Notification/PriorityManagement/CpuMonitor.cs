using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Settings = VirtFsService.Properties.Settings;

namespace VirtFsService.Notification.PriorityManagement;

/// <summary>
/// Samples the machine's CPU use once a second and raises CpuUsageMaxHit with the percentage when
/// it reaches DynamicPriorityCpuThreshold. The busy and idle times come from GetSystemTimes on
/// Windows and /proc/stat elsewhere.
/// </summary>
public class CpuMonitor
{
    private Timer? _timer;
    private (ulong Idle, ulong Total)? _last;

    public event EventHandler<int>? CpuUsageMaxHit;

    public int CurrentCpuUsage { get; private set; }

    public DateTime LastCollectionTimeUtc { get; private set; } = DateTime.MinValue;

    public void StartMonitoring()
    {
        _timer ??= new Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public void StopMonitoring()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Sample()
    {
        var now = ReadTimes();
        if (_last is { } last && now.Total > last.Total)
        {
            var busy = (now.Total - last.Total) - (now.Idle - last.Idle);
            CurrentCpuUsage = (int)(100 * busy / (now.Total - last.Total));
            LastCollectionTimeUtc = DateTime.UtcNow;
            if (CurrentCpuUsage >= Settings.Default.DynamicPriorityCpuThreshold)
            {
                CpuUsageMaxHit?.Invoke(this, CurrentCpuUsage);
            }
        }
        _last = now;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    private static (ulong Idle, ulong Total) ReadTimes()
    {
        if (OperatingSystem.IsWindows())
        {
            GetSystemTimes(out var idle, out var kernel, out var user);
            // The kernel time includes the idle time.
            return ((ulong)idle, (ulong)(kernel + user));
        }
        var fields = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1).Select(ulong.Parse).ToArray();
        // user nice system idle iowait irq softirq steal ...
        return (fields[3] + fields[4], fields.Take(8).Aggregate(0UL, (a, b) => a + b));
    }
}

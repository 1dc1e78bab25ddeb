using System;
using System.Diagnostics;

namespace VirtFsService.Notification.PriorityManagement;

/// <summary>
/// The foreground watcher of a session and when it was started or last tried.
/// </summary>
public class ForegroundMonitorInfo
{
    public Process? Process { get; set; }
    public DateTime LaunchTime { get; set; }
    public DateTime LastAttemptTime { get; set; }
}

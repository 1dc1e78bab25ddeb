using System;
using System.Diagnostics;
using VirtFsService.Api;

namespace VirtFsService.Notification.PriorityManagement;

/// <summary>
/// A process of a cap under priority management. The focused process runs above normal, raised
/// to high while the CPU is busy; Reset puts it back to normal.
/// </summary>
public class ManagedProcess
{
    public ManagedProcess(int id, int sessionId, string name, string fullPath, ActiveCapInfo sourceCap)
    {
        Id = id;
        SessionId = sessionId;
        Name = name;
        FullPath = fullPath;
        SourceCap = sourceCap;
    }

    public int Id { get; }
    public int SessionId { get; }
    public string Name { get; }
    public string FullPath { get; }
    public ActiveCapInfo SourceCap { get; }

    /// <summary>True while the process runs at the adjusted (high) priority.</summary>
    public bool IsRaised { get; private set; }

    public void SetFocus()
    {
        SetPriority(ProcessPriorityClass.AboveNormal);
        IsRaised = false;
    }

    public void RaiseToAdjustedPriority()
    {
        SetPriority(ProcessPriorityClass.High);
        IsRaised = true;
    }

    public void Reset()
    {
        SetPriority(ProcessPriorityClass.Normal);
        IsRaised = false;
    }

    private void SetPriority(ProcessPriorityClass priority)
    {
        using var process = Process.GetProcessById(Id);
        process.PriorityClass = priority;
    }
}

using System;

namespace VirtFsService.Notification
{
    /// <summary>
    /// Tells of processes that start and end (ProcessMonitorManager through the service's own
    /// driver, CallbackProcessMonitorManager through the CBFS process driver).
    /// </summary>
    public interface IProcessMonitorManager
    {
        event EventHandler<ProcessChangedEventArgs> ProcessChanged;
        bool IsActive { get; }
        void Start();
        void Stop();
        bool PauseProcess(int processId);
        void ResumeProcess(int processId, bool pausedProcess);
    }

    /// <summary>
    /// ProcessMonitorManager names the two changes Started and Ended, the CBFS monitor Created and
    /// Destroyed; PriorityManager tests for Created, so the names are one value each.
    /// </summary>
    public enum ProcessChangeType
    {
        Created,
        Destroyed,
        Started = Created,
        Ended = Destroyed
    }
}

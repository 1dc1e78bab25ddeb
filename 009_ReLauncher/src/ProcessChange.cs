using System;
using System.Collections.Generic;

namespace ReLauncher
{
    /// <summary>
    /// What ProcessMonitorManager raises; Monitor subscribes to it.
    /// </summary>
    internal interface IProcessMonitorManager
    {
        event EventHandler<ProcessChangedEventArgs> ProcessChanged;
        void Start();
        void Stop();
    }

    public enum ProcessChangeType
    {
        Started,
        Stopped
    }

    /// <summary>
    /// One process start or exit reported by the driver.
    /// </summary>
    public class ProcessChange
    {
        public ProcessChangeType Type { get; set; }

        public int Id { get; set; }

        public int SessionId { get; set; }

        /// <summary>The last segment of FullPath, e.g. "setup.exe".</summary>
        public string Name { get; set; }

        public string FullPath { get; set; }

        /// <summary>True for a start, false for an exit.</summary>
        public bool Created { get; set; }
    }
}

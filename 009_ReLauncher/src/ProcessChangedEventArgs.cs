/*
 * Carries the process changes raised by ProcessMonitorManager's ProcessChanged event; the list is
 * stored as given, not copied.
 */
using System;
using System.Collections.Generic;

namespace ReLauncher
{
    class ProcessChangedEventArgs : EventArgs
    {
        readonly List<ProcessChange> _processChanges;

        public ProcessChangedEventArgs(List<ProcessChange> processChanges)
        {
            _processChanges = processChanges;
        }

        public List<ProcessChange> ProcessChanges
        {
            get { return _processChanges; }
        }
    }
}

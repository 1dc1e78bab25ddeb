/*
 * Event payload and record types for process changes. ProcessChangedEventArgs exposes the list it
 * was built with, and ProcessChange describes one created or destroyed process by id, session,
 * name, path and image file name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace VirtFsService.Notification
{
    public class ProcessChangedEventArgs(List<ProcessChange> processChanges) : EventArgs
    {
        private readonly List<ProcessChange> _processChanges = processChanges;
        public List<ProcessChange> ProcessChanges
        {
            get
            {
                return _processChanges;
            }
        }
    }

    public class ProcessChange
    {
        public ProcessChangeType Type { get; set; }

        public int Id { get; set; }

        public int SessionId { get; set; }

        public string Name { get; set; }

        public string FullPath { get; set; }

        public IntPtr Handle { get; set; }

        public string ImageFileName { get; set; }
    }
}

using System.Diagnostics.Tracing;

namespace VirtFsService.EventSource
{
    /// <summary>
    /// The Name given here is the provider name that manifests and listeners match on. Changing it
    /// requires reinstalling the manifest.
    /// </summary>
    [EventSource(Name = "AppStreamDynamicCatalog-Vendor-Renvetor")]
    public sealed class EventLogEventSource : System.Diagnostics.Tracing.EventSource
    {
        #region This part is required in order for the sample to properly work

        /// <summary>
        /// A single shared instance, because creating several EventSources with the same name
        /// conflicts.
        /// </summary>
        public static EventLogEventSource LogInstance = new EventLogEventSource();

        /// <summary>
        /// These can be used as a group mask to turn on all logging for a particular
        /// group.   
        /// </summary>
        public class Keywords   // This is a bitvector
        {
            /// <summary>
            /// These are bit flags, so each keyword needs its own bit to be enabled independently.
            /// </summary>
            public const EventKeywords Debug = (EventKeywords)0x0000000000000002;
            public const EventKeywords Requests = (EventKeywords)0x0000000000000001;
        }

        /// <summary>
        /// You must define a set of tasks that your eventSource will generate
        /// </summary>
        public class Tasks
        {
            public const EventTask Request = (EventTask)0x1;
        }
        #endregion

        #region eventSource_HelloWorld        
        /// <summary>
        /// Used to log a debug message to the Windows Event log.
        /// </summary>
        /// <param name="Message"></param>
        [Event(4, Keywords = Keywords.Debug, Message = "DebugMessage: {0}", Channel = EventChannel.Debug)]
        public void DebugTrace(string Message)
        {
            // The id passed to WriteEvent must equal the Event attribute id, and the argument
            // types and order must match the method signature.
            this.WriteEvent(4, Message);
        }

        /// <summary>
        /// Used to log a request to the Windows Event log.
        /// </summary>
        /// <param name="message"></param>
        [Event(5, Keywords = Keywords.Requests, Message = "{0}",Channel = EventChannel.Operational)]
        public void Log(string message)
        {
            this.WriteEvent(5, message);
        }

        /// <summary>
        /// Used to log metric data to the Windows Event log.
        /// </summary>
        /// <param name="message"></param>
        [Event(6, Keywords = Keywords.Requests, Message = "{0}", Channel = EventChannel.Operational)]
        public void Metric(string message)
        {
            this.WriteEvent(6, message);
        }

        /// <summary>
        /// Used to log error messages to the Windows Event log.
        /// </summary>
        /// <param name="message"></param>
        [Event(7, Keywords = Keywords.Requests, Message = "{0}", Channel = EventChannel.Operational, Level = EventLevel.Error)]
        public void Error(string message)
        {
            this.WriteEvent(7, message);
        }

        /// <summary>
        /// The message indexes {1} before {0}, so the phase name appears before the request id.
        /// </summary>
        [Event(2, Keywords = Keywords.Requests, Message = "Entering Phase {1} for request {0}", Channel = EventChannel.Analytic, Level = EventLevel.Verbose, Task = Tasks.Request, Opcode = EventOpcode.Info)]
        public void RequestPhase(int RequestID, string PhaseName)
        {
            // Changing the ids, channels or opcodes changes the manifest, which must then be
            // regenerated and re-registered.
            this.WriteEvent(2, RequestID, PhaseName);
        }

        /// <summary>
        /// This is an Start event.   Use this to generate traces at the beginning of interesting operations. 
        /// </summary>
        [Event(1, Keywords = Keywords.Requests, Message = "Start processing request\n\t*** {0} ***\nfor Operation\n\t=== {1} ===",
            Channel = EventChannel.Admin, Task = Tasks.Request, Opcode = EventOpcode.Start)]
        public void RequestStart(int RequestID, string Url)
        {
            this.WriteEvent(1, RequestID, Url);
        }

        /// <summary>
        /// This is an 'Stop' event.  Like Start it is intended to be used at the end of interesting operations. 
        /// </summary>
        [Event(3, Keywords = Keywords.Requests, Message = "Stop processing request\n\t*** {0} ***",
            Channel = EventChannel.Admin, Task = Tasks.Request, Opcode = EventOpcode.Stop)]
        public void RequestStop(int RequestID)
        {
            // Pairs with RequestStart through the shared Task and the Start and Stop opcodes.
            this.WriteEvent(3, RequestID);
        }
        #endregion
    }
}

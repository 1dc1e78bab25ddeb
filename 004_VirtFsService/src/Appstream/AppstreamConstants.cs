namespace VirtFsService.Appstream
{
    /// <summary>
    /// Constants used with Appstream operations.
    /// </summary>
    internal class AppstreamConstants
    {
        /// <summary>
        /// Format value with type and entry to form a log entry instance.
        /// </summary>
        public const string LogEntryFormat = "[Log] [{0}] [{1}]";

        /// <summary>
        /// Format value with metric and value to form a metric instance.
        /// </summary>
        public const string MetricEntryFormat = "[Metric] [{0}] [{1}]";

        /// <summary>
        /// List of appstream log types.
        /// </summary>
        internal class LogTypes
        {
            /// <summary>
            /// Failure adding applications to Appstream.
            /// </summary>
            public const string AddAppFailure = "AddApplications_Failure";

            /// <summary>
            /// Latency for adding Appstream applications.
            /// </summary>
            public const string AddAppLatency = "AddApplications_Latency";

            /// <summary>
            /// Success adding Appstream applications.
            /// </summary>
            public const string AddAppSuccess = "AddApplications_Success";

            /// <summary>
            /// Failure adding an Appstream application.
            /// </summary>
            public const string AppVirtFailure = "AppVirtualization_Failure";

            /// <summary>
            /// Success adding an Appstream application.
            /// </summary>
            public const string AppVirtSuccess = "AppVirtualization_Success";

            /// <summary>
            /// Latency of a successful Appstream application add.
            /// </summary>
            public const string AppVirtTime = "AppVirtualization_Time";

            /// <summary>
            /// Failure removing Appstream applications.
            /// </summary>
            public const string RemoveAppFailure = "RemoveApplications_Failure";

            /// <summary>
            /// Appstream application remove latency.
            /// </summary>
            public const string RemoveAppLatency = "RemoveApplications_Latency";

            /// <summary>
            /// Success removing Appstream applications.
            /// </summary>
            public const string RemoveAppSuccess = "RemoveApplications_Success";
        }
    }
}

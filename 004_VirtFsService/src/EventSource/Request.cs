namespace VirtFsService.EventSource
{
    /// <summary>
    /// The request ids RenvetorEventSource writes with its messages: one for the service's own
    /// messages, one for its metrics.
    /// </summary>
    public enum Request
    {
        WINDOWSERVICE = 1,
        METRICWINDOWSERVICE = 2
    }
}

namespace VirtFsService
{
    /// <summary>
    /// Windows services by name: installed or not, and their state.
    /// </summary>
    public interface IServiceManager
    {
        bool ServiceIsInstalled(string serviceName);

        ServiceState GetServiceStatus(string serviceName);
    }

    /// <summary>The states of a Windows service (ServiceControllerStatus's numbers).</summary>
    public enum ServiceState
    {
        Unknown = 0,
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}

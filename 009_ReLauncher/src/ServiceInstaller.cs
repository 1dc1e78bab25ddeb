using System;
using System.ServiceProcess;

namespace ReLauncher
{
    /// <summary>
    /// States of a Windows service, as ServiceControllerStatus numbers them; NotFound when no
    /// such service is installed.
    /// </summary>
    public enum ServiceState
    {
        NotFound = 0,
        Stop = 1,
        Starting = 2,
        Stopping = 3,
        Run = 4,
        Continuing = 5,
        Pausing = 6,
        Paused = 7
    }

    /// <summary>
    /// Reads and starts Windows services through the service control manager.
    /// </summary>
    public static class ServiceInstaller
    {
        public static ServiceState GetServiceStatus(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                try
                {
                    return (ServiceState)service.Status;
                }
                catch (InvalidOperationException)
                {
                    return ServiceState.NotFound;
                }
            }
        }

        public static void StartService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                service.Start();
            }
        }
    }
}

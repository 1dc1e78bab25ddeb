using System;
using System.Linq;
using System.ServiceProcess;

namespace VirtFsService.Common.Win32
{
    /// <summary>
    /// Windows services through the service control manager (ServiceController: Windows-only).
    /// </summary>
    public class ServiceManager : IServiceManager
    {
        public bool ServiceIsInstalled(string serviceName)
        {
            return ServiceController.GetServices()
                .Concat(ServiceController.GetDevices())
                .Any(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        }

        public ServiceState GetServiceStatus(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                return (ServiceState)(int)controller.Status;
            }
        }
    }
}

using System;
using System.IO;
using System.ServiceProcess;
using callback.CBFSFilter;
using log4net;

namespace VirtFsService.Util
{
    /// <summary>
    /// The CBFS process driver's name, files and settings, shared by the monitors that use it.
    /// </summary>
    public static class DriverUtility
    {
        /// <summary>The product name the CBFS process driver is installed and started under.</summary>
        public const string ProcProductName = "VirtFsServiceProcess";

        /// <summary>The driver package that ships beside the service.</summary>
        public static string GetProcessDriverPath()
        {
            return Path.Combine(AppContext.BaseDirectory, "cbprocess.cab");
        }

        /// <summary>
        /// The driver packs its version as four 16-bit parts, high to low: 0x0001000200030004
        /// is logged as 1.2.3.4.
        /// </summary>
        public static void LogDriverVersion(ILog logger, long version, string message)
        {
            logger.Debug($"{message} {(version >> 48) & 0xFFFF}.{(version >> 32) & 0xFFFF}.{(version >> 16) & 0xFFFF}.{version & 0xFFFF}");
        }

        /// <summary>
        /// Installs the driver from its package when the package is newer than the installed
        /// driver file, so an update of the service brings its driver along.
        /// </summary>
        public static void CheckAndUpdateProcessDriver()
        {
            var package = GetProcessDriverPath();
            if (!File.Exists(package))
            {
                return;
            }
            using (var process = new CBProcess())
            {
                var installed = Path.Combine(Environment.SystemDirectory, "drivers", "cbprocess.sys");
                if (!File.Exists(installed) || File.GetLastWriteTimeUtc(package) > File.GetLastWriteTimeUtc(installed))
                {
                    process.Install(package, ProcProductName, string.Empty, 0, string.Empty);
                }
            }
        }

        /// <summary>Starts the installed driver's service.</summary>
        public static void StartProcessDriver()
        {
            using (var controller = new ServiceController(ProcProductName))
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
            }
        }

        /// <summary>Turns the driver's own debug log on or off.</summary>
        public static void SetCbfsLogging(CBProcess component, bool enable)
        {
            component.Config("LogLevel=" + (enable ? "4" : "0"));
        }
    }
}

/*
 * Registers the Ninject singleton bindings used in tracker mode: the service, volume, cap,
 * process-monitor and process-data types, a configuration manager built from application settings,
 * and the priority types. The configuration model is built once, when the module loads. On a
 * terminal server, dynamic priority management is forced off unless the RDS-specific setting
 * allows it. The model and the terminal-server flag are then passed to the configuration manager's
 * constructor by parameter name.
 */
using log4net;
using Ninject.Modules;
using Ninject.Parameters;
using System.Reflection;
using VirtFsService.Api;
using VirtFsService.Common.Win32;
using VirtFsService.Configuration;
using VirtFsService.Model;
using VirtFsService.Notification;
using VirtFsService.Notification.PriorityManagement;
using VirtFsService.Volume;

namespace VirtFsService.IoC
{
    /// <summary>
    /// Binds classes that are required when the service is operating in 'tracker' mode.
    /// </summary>
    public class TrackerModeModule : NinjectModule
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <inheritdoc />
        public override void Load()
        {
            Bind<IServiceManager>().To<ServiceManager>().InSingletonScope();
            Bind<IVolumeMgr>().To<VolumeMgr>().InSingletonScope();
            Bind<ICapManager>().To<CapManager>().InSingletonScope();
            // Tracker mode binds the callback-based implementation here, while VirtFsServiceModule
            // binds ProcessMonitorManager to the same interface.
            Bind<IProcessMonitorManager>().To<CallbackProcessMonitorManager>().InSingletonScope();
            Bind<IProcessDataClient>().To<ProcessDataClient>().InSingletonScope();

            var isTerminalServer = IocHelper.HasTerminalServerFeature();

            var enableDynamicPriorityManagement = Properties.Settings.Default.EnableDynamicPriorityManagement;
            // Example: on a terminal server with EnableDynamicPriorityManagement true and
            // EnableDynamicPriorityManagementRds false, the flag becomes false; when the machine
            // is not a terminal server, the RDS setting is never read and the general setting
            // stands.
            if (isTerminalServer && !Properties.Settings.Default.EnableDynamicPriorityManagementRds)
            {
                Logger.Debug("Terminal server detected. Disabling dynamic priority management because " +
                    "'EnableDynamicPriorityManagementRds' is disabled.");

                enableDynamicPriorityManagement = false;
            }

            var configModel = new ConfigModel
            {
                AppstreamMode = Properties.Settings.Default.AppstreamMode,
                HandleUserData = Properties.Settings.Default.HandleUserData,
                EnableDynamicPriorityManagement = enableDynamicPriorityManagement
            };

            // Both arguments are supplied by parameter name, so they must match the names of
            // ConfigurationManager's constructor parameters.
            Bind<IConfigurationManager>()
                .To<ConfigurationManager>()
                .InSingletonScope()
                .WithConstructorArgument("configModel", configModel)
                .WithConstructorArgument("isTerminalServer", isTerminalServer);

            Logger.Debug("Enabling dynamic priority management types.");

            // These two bindings are registered whatever value enableDynamicPriorityManagement
            // ends up with; the flag reaches other code only through the configuration model.
            Bind<IPriorityManager>().To<PriorityManager>().InSingletonScope();
            Bind<IPriorityController>().To<PriorityController>().InSingletonScope();
        }
    }
}

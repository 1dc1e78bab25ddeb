using Ninject;
using VirtFsService.Api;
using VirtFsService.Configuration;
using VirtFsService.IoC;
using VirtFsService.Notification;
using VirtFsService.Notification.PriorityManagement;
using VirtFsService.Volume;
using Xunit;

namespace VirtFsService.Tests;

public class BindingTests
{
    [Fact]
    public void TrackerModeResolvesItsClassesAsSingletonsWithTheirArguments()
    {
        using var kernel = new StandardKernel(new TrackerModeModule());

        var config = Assert.IsType<ConfigurationManager>(kernel.Get<IConfigurationManager>());
        // Constructor arguments by name: the model and the terminal-server flag the module worked out.
        Assert.NotNull(config.CurrentConfig);
        Assert.False(config.CurrentConfig.IsTerminalServer);
        Assert.Equal(Properties.Settings.Default.AppstreamMode, config.CurrentConfig.AppstreamMode);

        var capManager = Assert.IsType<CapManager>(kernel.Get<ICapManager>());
        var monitor = Assert.IsType<CallbackProcessMonitorManager>(kernel.Get<IProcessMonitorManager>());
        Assert.IsType<PriorityManager>(kernel.Get<IPriorityManager>());
        var controller = Assert.IsType<PriorityController>(kernel.Get<IPriorityController>());
        Assert.Same(kernel.Get<IPriorityManager>(), controller.PriorityManager);
        Assert.Same(capManager, kernel.Get<ICapManager>());
        Assert.Same(monitor, kernel.Get<IProcessMonitorManager>());
        Assert.IsType<VolumeMgr>(kernel.Get<IVolumeMgr>());
        Assert.IsType<ProcessDataClient>(kernel.Get<IProcessDataClient>());
        Assert.IsType<Common.Win32.ServiceManager>(kernel.Get<IServiceManager>());
        monitor.Stop();
    }
}

using Ninject;
using VirtFsService.Appstream;
using VirtFsService.Bundle;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualFs.DiskShadow;
using VirtFsService.VirtualReg;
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

    [Fact]
    public void FullModeResolvesTheManagersWithTheSettingsTheModuleHandsThem()
    {
        using var kernel = new StandardKernel(new VirtFsServiceModule());

        var regManager = Assert.IsType<VirtualRegManager>(kernel.Get<IVirtualRegManager>());
        // Property values by name, from the settings (IgnoredRegPaths has a default list).
        Assert.Equal(Properties.Settings.Default.IgnoredRegPaths.Cast<string>(), regManager.IgnoredRegPaths);
        Assert.Same(regManager, kernel.Get<IVirtualRegManager>());
        var fsManager = Assert.IsType<VirtualFsManager>(kernel.Get<IVirtualFsManager>());
        Assert.NotNull(fsManager.IgnoredDifferentialDirectories);
        var shadows = Assert.IsType<SentinelDiskShadowManager>(kernel.Get<IDiskShadowManager>());
        Assert.Equal(Properties.Settings.Default.PreCacheRateLimitKbps, shadows.RateLimitKbps);
        Assert.IsType<AppstreamClient>(kernel.Get<IAppstreamClient>());
        Assert.IsType<CurrentUserManager>(kernel.Get<ICurrentUserManager>());
        Assert.IsType<BundleManager>(kernel.Get<IBundleManager>());
        Assert.IsType<RegistryCaptureManager>(kernel.Get<IRegistryCaptureManager>());
    }
}

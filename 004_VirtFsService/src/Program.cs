using System;
using System.IO;
using System.Reflection;
using FastEndpoints;
using log4net;
using log4net.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Ninject;
using Ninject.Extensions.Logging;
using VirtFsService.Api;
using VirtFsService.Appstream;
using VirtFsService.Bundle;
using VirtFsService.Configuration;
using VirtFsService.IoC;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualFs.DiskShadow;
using VirtFsService.VirtualReg;

namespace VirtFsService
{
    /// <summary>
    /// The service's start: log4net from the settings file, the full-mode bindings, the REST API on
    /// SiteUrl, and the lifetime: the Windows service under the service manager, else the console.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            GlobalContext.Properties["TempPath"] = Path.GetTempPath();
            XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()),
                new FileInfo(Path.Combine(AppContext.BaseDirectory, "VirtFsService.dll.config")));

            var kernel = new StandardKernel(new VirtFsServiceModule());
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls(Properties.Settings.Default.SiteUrl);
            foreach (var service in new[] { typeof(ILogger), typeof(IConfigurationManager), typeof(ICapManager),
                         typeof(IDiskShadowManager), typeof(IBundleManager), typeof(IRegistryCaptureManager),
                         typeof(IAppstreamClient), typeof(IVirtualFsManager), typeof(IVirtualRegManager) })
            {
                builder.Services.AddSingleton(service, _ => kernel.Get(service));
            }
            if (WindowsServiceHelpers.IsWindowsService())
                builder.Services.AddSingleton<IHostLifetime, VirtFsService>();
            else
                builder.Services.AddSingleton<IHostLifetime, VirtFsServiceConsole>();
            builder.Services.AddFastEndpoints();

            var app = builder.Build();
            if (app.Services.GetRequiredService<IHostLifetime>() is VirtFsServiceConsole console)
            {
                app.Lifetime.ApplicationStarted.Register(console.Start);
                app.Lifetime.ApplicationStopping.Register(console.Stop);
            }
            app.UseFastEndpoints();
            app.Run();
        }
    }
}

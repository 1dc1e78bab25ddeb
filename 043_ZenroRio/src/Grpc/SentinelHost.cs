using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZenroRio.DiskShadow;

namespace ZenroRio.Grpc;

/// <summary>
/// Hosts SentinelService on the named pipe ZenroRio_&lt;pid&gt;, where VirtFsService looks for it.
/// Off Windows a named pipe is the Unix socket .NET's pipe streams use (temp folder,
/// CoreFxPipe_&lt;name&gt;).
/// </summary>
public static class SentinelHost
{
    public static string PipeName => $"ZenroRio_{Environment.ProcessId}";

    public static WebApplication Start(IDiskShadowManager shadowManager, IFileCacheManager cacheManager)
    {
        var builder = WebApplication.CreateBuilder();
        // Standard output carries the stdin/stdout protocol; the program logs through log4net.
        builder.Logging.ClearProviders();
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(shadowManager);
        builder.Services.AddSingleton(cacheManager);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            if (OperatingSystem.IsWindows())
            {
                kestrel.ListenNamedPipe(PipeName, o => o.Protocols = HttpProtocols.Http2);
            }
            else
            {
                var socketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeName);
                // A socket left by an earlier process with the same id would block the bind.
                File.Delete(socketPath);
                // Removed when the process exits; one that is killed leaves it to the next with its id.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(socketPath);
                kestrel.ListenUnixSocket(socketPath, o => o.Protocols = HttpProtocols.Http2);
            }
        });

        var app = builder.Build();
        app.MapGrpcService<SentinelService>();
        app.Start();
        return app;
    }
}

// Stand-in for the AppStream 2.0 agent's application catalog service, an outside server (the agent
// software on a streaming instance): a Thrift server (binary protocol) on the agent's named pipe
// (on Linux .NET puts a named pipe on the Unix socket <temp>/CoreFxPipe_<name>) that keeps the
// applications of each user SID in memory and prints each request. Stops on Ctrl+C or SIGTERM.
// Usage: appstream-catalog-agent [pipe name]
using System.Runtime.InteropServices;
using AppStream.ApplicationCatalogService.Model;
using Microsoft.Extensions.Logging.Abstractions;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport.Server;

namespace AppStreamCatalogAgent;

public static class Program
{
    public const string PipeName = "D56C0258-2173-48D5-B0E6-1EC85AC67893";

    public static async Task Main(string[] args)
    {
        var pipeName = args.Length > 0 ? args[0] : PipeName;
        using var stop = new CancellationTokenSource();
        void Stop(PosixSignalContext signal)
        {
            signal.Cancel = true;
            stop.Cancel();
        }

        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

        var server = new TSimpleAsyncServer(
            new ApplicationCatalogService.AsyncProcessor(new Catalog()),
            new TNamedPipeServerTransport(pipeName, new TConfiguration(), NamedPipeServerFlags.OnlyLocalClients, 1),
            new TBinaryProtocol.Factory(),
            new TBinaryProtocol.Factory(),
            NullLoggerFactory.Instance);
        Console.WriteLine($"AppStream catalog agent (stand-in) listening on pipe {pipeName}");
        try
        {
            await server.ServeAsync(stop.Token);
        }
        catch (OperationCanceledException)
        {
        }

        Console.WriteLine("AppStream catalog agent (stand-in) stopped");
    }
}

/// <summary>The applications of each user SID, by application id.</summary>
public class Catalog : ApplicationCatalogService.IAsync
{
    private readonly Dictionary<string, Dictionary<string, Application>> _applications = new(StringComparer.OrdinalIgnoreCase);

    public Task<AddApplicationsResponse> AddApplications(AddApplicationsRequest request, CancellationToken cancellationToken = default)
    {
        lock (_applications)
        {
            var applications = ForUser(request.UserSid);
            foreach (var application in request.Applications)
            {
                applications[application.Id] = application;
            }

            Console.WriteLine($"AddApplications {request.UserSid}: {string.Join(", ", request.Applications.Select(a => $"{a.Id} '{a.DisplayName}' {a.LaunchPath}"))}; the user has {applications.Count}");
        }

        return Task.FromResult(new AddApplicationsResponse());
    }

    public Task<RemoveApplicationsResponse> RemoveApplications(RemoveApplicationsRequest request, CancellationToken cancellationToken = default)
    {
        lock (_applications)
        {
            var applications = ForUser(request.UserSid);
            var removed = request.ApplicationIds.Count(id => applications.Remove(id));
            Console.WriteLine($"RemoveApplications {request.UserSid}: {string.Join(", ", request.ApplicationIds)}; {removed} removed, the user has {applications.Count}");
        }

        return Task.FromResult(new RemoveApplicationsResponse());
    }

    private Dictionary<string, Application> ForUser(string userSid)
    {
        if (!_applications.TryGetValue(userSid, out var applications))
        {
            _applications[userSid] = applications = new Dictionary<string, Application>(StringComparer.OrdinalIgnoreCase);
        }

        return applications;
    }
}

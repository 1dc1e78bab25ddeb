/*
 * Serves an anonymous GET on /api/appstream. It asks the injected IAppstreamClient for its current
 * applications and returns them as a list with 200 OK.
 */
using AppStream.ApplicationCatalogService.Model;
using FastEndpoints;
using VirtFsService.Appstream;

namespace VirtFsService.Api.AppStream.Handlers;

/// <summary>
///     Returns information for currently submitted applications.
/// </summary>
public class GetAppStreamHandler : EndpointWithoutRequest<List<Application>>
{
    private IAppstreamClient _appStreamClient;

    private readonly Ninject.Extensions.Logging.ILogger _logger;

    public GetAppStreamHandler(IAppstreamClient appStreamClient, Ninject.Extensions.Logging.ILogger logger)
    {
        _appStreamClient = appStreamClient;

        _logger = logger;
    }

    public override void Configure()
    {
        Get("/api/appstream");
        Verbs(Http.GET);
        AllowAnonymous();
    }

    public override async Task HandleAsync(CancellationToken ct)
    {
        _logger.Debug("GET => /api/appstream");
        
        var currentApplications = _appStreamClient.GetCurrentApplications();
        // The count is taken from the source collection before copying. An empty collection still
        // yields OK with an empty list.
        _logger.Debug($"Returning {currentApplications.Count} applications.");
        
        var apps = new List<Application>();
            
        // Each entry is deconstructed into key and value, and the key is discarded. Only the
        // Application values go into the response, in enumeration order.
        foreach (var (_, application) in currentApplications)
        {
            apps.Add(application);
        }
        
        await SendOkAsync(apps, ct);
    }
}

/*
 * Handles an anonymous HTTP PUT to /api/acl. It reads the redirect path from the request body,
 * applies ACLs to it through AclManager.SetupAcls, and replies 200 OK with no body.
 */
using FastEndpoints;
using VirtFsService.Model;
using VirtFsService.Util;
using VirtFsService.VirtualFs;

namespace VirtFsService.Api.Acl.Handlers;

/// <summary>
///     This endpoint is used for setting up ACL after successful redirect container creation.
/// </summary>
public class PutAclHandler : Endpoint<CaptureModeModel>
{
    private readonly Ninject.Extensions.Logging.ILogger _logger;

    public PutAclHandler(Ninject.Extensions.Logging.ILogger logger, IVirtualFsManager fsManager)
    {
        _logger = logger;
    }

    public override void Configure()
    {
        Put("/api/acl");
        Verbs(Http.PUT);
        AllowAnonymous();
    }

    public override async Task HandleAsync(CaptureModeModel captureMode, CancellationToken ct)
    {
        _logger.Debug("Setting up ACL for redirect path: " + captureMode.RedirectPath + ".");
        // If SetupAcls throws, the exception propagates out of HandleAsync, so the second log line
        // and the OK response are both skipped.
        AclManager.SetupAcls(captureMode.RedirectPath);
        _logger.Debug("ACL information has been set for path: " + captureMode.RedirectPath + ".");

        await SendOkAsync(ct);
    }
}

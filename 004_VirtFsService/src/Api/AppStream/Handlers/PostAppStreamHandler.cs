using System.IO;
using FastEndpoints;
using IconExtractor = ico.Internal.Extract;
using VirtFsService.Api.AppStream.Models;
using VirtFsService.Appstream;

namespace VirtFsService.Api.AppStream.Handlers;

/// <summary>
///     Create a new AppStream entry from the request.
/// </summary>
public class PostAppStreamHandler : Endpoint<AppStreamInfo>
{
    private readonly IAppstreamClient _appStreamClient;

    private readonly Ninject.Extensions.Logging.ILogger _logger;

    public PostAppStreamHandler(IAppstreamClient appStreamClient, Ninject.Extensions.Logging.ILogger logger)
    {
        _appStreamClient = appStreamClient;

        _logger = logger;
    }

    public override void Configure()
    {
        Post("/api/appstream");
        Verbs(Http.POST);
        AllowAnonymous();
    }

    public override async Task HandleAsync(AppStreamInfo appStreamInfo, CancellationToken ct)
    {
        _logger.Debug("POST => /api/appstream. User: " + appStreamInfo.UserSid + " app ID: " + appStreamInfo.Id);

        // An empty string is submitted when the icon path is missing or extraction yields nothing,
        // so the application is still added without an icon.
        var base64EncodedIcon = string.Empty;

        // If the provided icon path exists, extract the icon data from it.
        if (File.Exists(appStreamInfo.IconPath))
        {
            _logger.Debug($"Getting icon data from path: {appStreamInfo.IconPath}. Index: {appStreamInfo.IconIndex}.");

            // Get the data from a path based on desired index (lnk = 0)
            var iconData = GetIconData(appStreamInfo.IconPath, appStreamInfo.IconIndex);

            if (iconData != null)
            {
                base64EncodedIcon = Convert.ToBase64String(iconData);

                _logger.Debug($"Set icon data from file.");
            }
        }

        _logger.Info("Submitting application data to AppStream.");

        // This runs whether or not an icon was found.
        AppstreamManager.AddApplication(_appStreamClient,
            appStreamInfo.UserSid,
            appStreamInfo.Id,
            appStreamInfo.DisplayName,
            appStreamInfo.LaunchPath,
            appStreamInfo.LaunchParams,
            appStreamInfo.WorkingDirectory,
            base64EncodedIcon);

        _logger.Info("AppStream application submitted.");

        await SendOkAsync(ct);
    }

    /// <summary>
    ///     Gets icon data from a Path and specified index (default 0).
    /// </summary>
    /// <param name="iconFilePath">The path to the link file or file containing icons.</param>
    /// <param name="iconIndex">The index at which to retrieve the icon (most likely 0 or 1).</param>
    /// <returns>The icon data, or null if it could not be extracted.</returns>
    private byte[] GetIconData(string iconFilePath, int iconIndex)
    {
        // This is checked again so the method also returns null on its own for a missing file,
        // without calling the extractor.
        if (!File.Exists(iconFilePath))
        {
            _logger.Debug("The path: " + iconFilePath + " does not appear to exist, skipping.");
            return null;
        }

        var iconData = (byte[])null;

        try
        {
            _logger.Debug($"Getting ICON data for path: {iconFilePath}. Icon index: {iconIndex}");

            // Get ICON data
            var iconSize = ico.Internal.Shell32.FromLoHi(48, 48);
			// Only the 48 by 48 size is requested from the file.
			iconData = IconExtractor.ExtractSizeIcon(iconFilePath, iconIndex, iconSize.Number);

			// The null-conditional keeps this log line from throwing when the extractor returns
			// null.
			_logger.Debug($"Icon data gotten. Size: {iconData?.Length} bytes.");
        }
        catch (NullReferenceException e)
        {
            _logger.Error($"Failed to get icon data for LNK: {iconFilePath}. Error: {e}.");
        }
        catch (Exception ex)
        {
            _logger.Error($"Error in extracting ICON data. Error: {ex}");
        }

        // Still null after any caught exception, because both handlers only log; callers must
        // treat null as no icon.
        return iconData;
    }
}

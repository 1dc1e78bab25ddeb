namespace VirtFsService.Api.AppStream.Models;

/// <summary>
/// An application to publish to a user's AppStream catalog (POST api/appstream).
/// </summary>
public class AppStreamInfo
{
    public string UserSid { get; set; }

    public string Id { get; set; }

    public string DisplayName { get; set; }

    public string LaunchPath { get; set; }

    public string LaunchParams { get; set; }

    public string WorkingDirectory { get; set; }

    /// <summary>
    /// A file holding the icon (a .lnk, .exe, .dll or .ico); the default icon is sent when it
    /// doesn't exist.
    /// </summary>
    public string IconPath { get; set; }

    /// <summary>
    /// The icon's index in IconPath (0 for a .lnk).
    /// </summary>
    public int IconIndex { get; set; }
}

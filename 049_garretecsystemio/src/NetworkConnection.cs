using System.ComponentModel;
using System.Runtime.InteropServices;
using garretec.log;

namespace garretec.system.io;

/// <summary>
/// Connects the share a UNC path (\\server\share\...) lies on with the given credentials for as
/// long as it lives (Windows networking, mpr.dll). Any other path, or no user, needs no
/// connection and is left alone.
/// </summary>
public class NetworkConnection : IDisposable
{
    private readonly string? _share;

    public NetworkConnection(string name, string? path, string? username, string? password)
    {
        Log.MethodParams(name, path, username, password == null ? null : "********");

        if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\") || string.IsNullOrEmpty(username))
        {
            return;
        }

        // \\server\share\folder\file -> \\server\share
        var parts = path.Substring(2).Split('\\');
        var share = parts.Length > 1 ? $@"\\{parts[0]}\{parts[1]}" : $@"\\{parts[0]}";

        var netResource = new NetResource
        {
            Scope = 2, // RESOURCE_GLOBALNET
            ResourceType = 1, // RESOURCETYPE_DISK
            DisplayType = 3, // RESOURCEDISPLAYTYPE_SHARE
            RemoteName = share,
        };

        var result = WNetAddConnection2(netResource, password, username, 0);
        if (result != 0)
        {
            throw new Win32Exception(result, $"{name}: could not connect to '{share}' as '{username}': {new Win32Exception(result).Message}");
        }

        _share = share;
    }

    public void Dispose()
    {
        if (_share != null)
        {
            WNetCancelConnection2(_share, 0, true);
        }
        GC.SuppressFinalize(this);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class NetResource
    {
        public int Scope;
        public int ResourceType;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NetResource netResource, string? password, string? username, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);
}

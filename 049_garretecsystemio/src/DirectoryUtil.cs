using System.Security.AccessControl;
using System.Security.Principal;
using garretec.log;

namespace garretec.system.io;

public static class DirectoryUtil
{
    /// <summary>
    /// Copies the files of sourceDir (and with recursive its subfolders) into destinationDir,
    /// creating it and overwriting files already there.
    /// </summary>
    public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
    {
        Log.MethodParams(sourceDir, destinationDir, recursive);

        var dir = new DirectoryInfo(sourceDir);
        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException($"source directory '{sourceDir}' does not exist");
        }

        Directory.CreateDirectory(destinationDir);
        foreach (var file in dir.GetFiles())
        {
            file.CopyTo(Path.Combine(destinationDir, file.Name), true);
        }

        if (recursive)
        {
            foreach (var subDir in dir.GetDirectories())
            {
                CopyDirectory(subDir.FullName, Path.Combine(destinationDir, subDir.Name), true);
            }
        }
    }

    /// <summary>
    /// Grants the account with this SID full control of the folder, passed on to its files and
    /// subfolders (Windows ACLs).
    /// </summary>
    public static void GiveUserFullControl(string folder, string sid)
    {
        Log.MethodParams(folder, sid);

        var directoryInfo = new DirectoryInfo(folder);
        var security = directoryInfo.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(sid),
            FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        directoryInfo.SetAccessControl(security);
    }
}

/*
 * Writes the embedded license agreement as EULA.rtf into a folder that defaults to the user's
 * desktop, creating the folder if it is missing and overwriting any earlier copy.
 */
using garretec.log;

#nullable enable

namespace obdetia_installer;

public static class Eula
{
    public static void Extract(string? path)
    {
        Log.MethodParams(path);

        //
        // default path
        //
        if (path is null)
        {
            // On Windows a %userprofile% string is used and expanded below. Elsewhere DoNotVerify
            // returns the desktop path even if that folder does not exist yet.
            path = OperatingSystem.IsWindows() ? @"%userprofile%\desktop" : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
        }

        //
        // ensure things are setup properly
        //
        path = Environment.ExpandEnvironmentVariables(path);

        //
        // ensure path exists
        //
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        //
        // write rtf file
        //
        File.WriteAllText(Path.Combine(path, "EULA.rtf"), Properties.Resources.EULA_rtf);
    }
}

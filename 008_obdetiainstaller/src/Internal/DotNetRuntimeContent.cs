using System.Diagnostics;
using System.Reflection;
using garretec.log;

#nullable enable

namespace obdetia_installer.Internal;

/// <summary>
/// The ASP.NET Core hosting bundle installer (Microsoft's), embedded as hosting/&lt;file&gt; when the
/// build is given one (obdetia-installer.csproj).
/// </summary>
internal static class DotNetHostingContent
{
    public static void Extract(string path) => DotNetRuntimeContent.Extract("hosting/", path);

    public static void Install(string temp) => DotNetRuntimeContent.Install("hosting/", temp);
}

/// <summary>
/// The .NET Desktop Runtime installer (Microsoft's), embedded as desktop/&lt;file&gt; when the build is
/// given one.
/// </summary>
internal static class DotNetDesktopRuntimeContent
{
    public static void Extract(string path) => DotNetRuntimeContent.Extract("desktop/", path);

    public static void Install(string temp) => DotNetRuntimeContent.Install("desktop/", temp);
}

internal static class DotNetRuntimeContent
{
    /// <summary>
    /// Writes the runtime installer into path; returns its file, or null when this build carries
    /// none (logged as a warning).
    /// </summary>
    public static string? Extract(string prefix, string path)
    {
        Log.MethodParams(prefix, path);

        var assembly = Assembly.GetExecutingAssembly();
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.StartsWith(prefix));
        if (resource is null)
        {
            Log.Warn($"no '{prefix}' runtime installer is bundled in this build, the runtime must already be installed");
            return null;
        }

        Directory.CreateDirectory(path);
        var file = Path.Combine(path, resource[prefix.Length..]);
        using (var stream = assembly.GetManifestResourceStream(resource)!)
        using (var output = File.Create(file))
        {
            stream.CopyTo(output);
        }
        Log.Info($"extracted '{file}'");
        return file;
    }

    /// <summary>
    /// Writes the runtime installer into temp and runs it quietly. Exit codes 0, 1638 (this or a
    /// newer version is already there) and 3010 (reboot needed) are success.
    /// </summary>
    public static void Install(string prefix, string temp)
    {
        Log.MethodParams(prefix, temp);

        var file = Extract(prefix, temp);
        if (file is null)
        {
            return;
        }

        using var process = Process.Start(new ProcessStartInfo(file, "/install /quiet /norestart") { UseShellExecute = false, CreateNoWindow = true })!;
        process.WaitForExit();
        Log.Debug($"'{file}' exit code : {process.ExitCode}");
        if (process.ExitCode is not (0 or 1638 or 3010))
        {
            throw new Exception($"error installing runtime '{Path.GetFileName(file)}', exitCode '{process.ExitCode}'");
        }
    }
}

using System.Reflection;

#nullable enable

namespace obdetia_installer.Properties;

/// <summary>
/// The installer's embedded resources (EULA.rtf beside this file).
/// </summary>
internal static class Resources
{
    internal static string EULA_rtf
    {
        get
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("obdetia_installer.Properties.EULA.rtf")!;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}

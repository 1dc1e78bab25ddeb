using obdetia_installer.Internal;

// ReSharper disable UnusedMember.Global - because some commands are executed via this executable

#nullable enable

namespace obdetia_installer
{
    /// <summary>
    /// The top-level action chosen on the command line.
    /// </summary>
    internal enum Command
    {
        Help,
        Extract,
        Install,
        Uninstall,
        Eula
    }

    /// <summary>
    /// Selects which service an install or uninstall applies to.
    /// </summary>
    internal enum Subcommand
    {
        Agent,
        Primary
    }
}

namespace garretec.system.runtime;

/// <summary>
/// Win2000, WinXp and Win2003 are never returned by OperatingSystem.Version.
/// </summary>
public enum OsVersion
{
    Win2000,
    WinXp,
    Win2003,
    Vista,
    Win2008,
    Win2008R2,
    Win7,
    Win8,
    Win8p1,
    Win2012,
    Win2012R2,
    Win10,
    Win2016,
    Win2019,
    Win11,
    Win2022,

    // The longer names some callers use for the same releases.
    WindowsServer2003 = Win2003,
    WindowsVista = Vista,
    WindowsServer2008 = Win2008
}

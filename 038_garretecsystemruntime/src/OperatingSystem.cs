/*
 * Reads several values from the Windows NT CurrentVersion registry key and maps them to an
 * OsVersion value. The branches run in order and the first match wins. The result is cached in a
 * static field, so the registry is read only until a lookup succeeds. If no branch matches,
 * nothing is cached and an ArgumentException is thrown, so every later call reads the registry
 * again.
 */
using System;
using Microsoft.Win32;

namespace garretec.system.runtime;

public static class OperatingSystem
{
    /// <summary>
    /// Null until a branch matches. Only a successful classification is stored here, so a failed
    /// lookup is retried on the next call.
    /// </summary>
    private static OsVersion? _osVersion;

    public static OsVersion Version()
    {
        // Cached path: once set, the registry is not read again for the rest of the process.
        if(_osVersion != null)
        {
            return _osVersion.Value;
        }

        // A missing value becomes the text "NULL". That text never equals any version or
        // installation-type literal compared below, so it can only fail those checks.
        var currentVersion = Registry
            .GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentVersion", null)
            ?.ToString() ?? "NULL";

        var productName = Registry.GetValue(
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
            "ProductName",
            null)?.ToString() ?? "NULL";

        var currentMajorVersion = Registry.GetValue(
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
            "CurrentMajorVersionNumber",
            null)?.ToString() ?? "NULL";

        var installationType = Registry.GetValue(
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
            "InstallationType",
            null)?.ToString() ?? "NULL";

        // A missing or non-numeric build leaves currentBuild at 0. With a build of 0, a version-10
        // client counts as Win10 and a version-10 server counts as Win2016.
        int.TryParse(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion",
            "CurrentBuild",
            null)?.ToString() ?? "0", out var currentBuild);

        // Branch order matters because product names are matched by substring. For example,
        // version "6.1" with a product name containing both "7" and "Embedded" stops at the first
        // "7" branch. Any 6.3 product name containing "8", "Embedded" or "2012" is taken before
        // the version-10 checks below.
        if(currentVersion == "6.0" &&
           productName.Contains("Vista"))
        {
            _osVersion = OsVersion.Vista;
        }
        else if(currentVersion == "6.0" &&
                productName.Contains("2008"))
        {
            _osVersion = OsVersion.Win2008;
        }
        else if(currentVersion == "6.1" &&
                productName.Contains("7"))
        {
            _osVersion = OsVersion.Win7;
        }
        else if(currentVersion == "6.1" &&
                productName.Contains("Embedded"))
        {
            _osVersion = OsVersion.Win7;
        }
        else if(currentVersion == "6.1" &&
                productName.Contains("2008"))
        {
            _osVersion = OsVersion.Win2008R2;
        }
        else if(currentVersion == "6.2" &&
                productName.Contains("8"))
        {
            _osVersion = OsVersion.Win8;
        }
        else if(currentVersion == "6.2" &&
                productName.Contains("Embedded"))
        {
            _osVersion = OsVersion.Win8;
        }
        else if(currentVersion == "6.2" &&
                productName.Contains("2012"))
        {
            _osVersion = OsVersion.Win2012;
        }
        else if(currentVersion == "6.3" &&
                productName.Contains("8"))
        {
            _osVersion = OsVersion.Win8p1;
        }
        else if(currentVersion == "6.3" &&
                productName.Contains("Embedded"))
        {
            _osVersion = OsVersion.Win8p1;
        }
        else if(currentVersion == "6.3" &&
                productName.Contains("2012"))
        {
            _osVersion = OsVersion.Win2012R2;
        }

        //win 10 ou 11(22000) client
        else if(currentVersion == "6.3" &&
                currentMajorVersion == "10" &&
                installationType == "Client" &&
                currentBuild < 22000)
        {
            // Client build boundary: a build of 21999 gives Win10, and 22000 or above (for example
            // 22621) falls to the Win11 branch.
            _osVersion = OsVersion.Win10;
        }
        else if(currentVersion == "6.3" &&
                currentMajorVersion == "10" &&
                installationType == "Client" &&
                currentBuild >= 22000)
        {
            _osVersion = OsVersion.Win11;
        }

        //win server 2016(14393) ou 2019(17763) ou 2022(20348)
        else if(currentVersion == "6.3" &&
                currentMajorVersion == "10" &&
                installationType is "Server" or "Server Core" &&
                currentBuild < 17763)
        {
            // Server builds are split into three ranges: below 17763 gives Win2016, 17763 to 20347
            // gives Win2019, and 20348 or above gives Win2022.
            _osVersion = OsVersion.Win2016;
        }
        else if(currentVersion == "6.3" &&
                currentMajorVersion == "10" &&
                installationType is "Server" or "Server Core" &&
                currentBuild >= 17763 &&
                currentBuild < 20348)
        {
            _osVersion = OsVersion.Win2019;
        }
        else if(currentVersion == "6.3" &&
                currentMajorVersion == "10" &&
                installationType is "Server" or "Server Core" &&
                currentBuild >= 20348)
        {
            _osVersion = OsVersion.Win2022;
        }

        // Still null here means no branch matched the values read above.
        if(_osVersion != null)
        {
            return _osVersion.Value;
        }

        throw new ArgumentException(
            $"Unexpected current version '{currentVersion}', product name '{productName}', os caption 'null', " +
            $"current major version '{currentMajorVersion}'.");
    }
}

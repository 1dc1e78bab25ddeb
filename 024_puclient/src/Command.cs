/*
 * Commands the tool accepts; Program.RunCommand has a case for each.
 */
namespace pu_client;

internal enum Command
{
    AddPackage,
    RemovePackage,
    GetPackage,
    GetPackages,
    LicenseInfo,
    LicenseInfo2,
    AddFlexAppToConfig,
    Test,
    Help,
}

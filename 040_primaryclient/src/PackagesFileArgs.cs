/*
 * Option holders for the packages file commands. Add inherits the package creation options for the
 * new entry; remove picks an entry by Name; list needs the file and its crypto settings; clear
 * needs only the file path.
 */
using garretec.system.security.cryptography;

namespace primary_client;

/// <summary>
/// The entry's own fields come from the inherited PackageCreateArgs.
/// </summary>
public class AddPackagesFileArgs : obdetia_model.PackageCreateArgs
{
    public string? PackagesFile { get; set; }
    public CryptoType? Crypto { get; set; }
    public string? CryptoKey { get; set; }
}

class RemovePackagesFileArgs
{
    public string? PackagesFile { get; set; }
    public CryptoType? Crypto { get; set; }
    public string? CryptoKey { get; set; }
    /// <summary>
    /// Name of the entry to remove.
    /// </summary>
    public string? Name { get; set; }
}

class ListPackagesFileArgs
{
    public string? PackagesFile { get; set; }
    public CryptoType? Crypto { get; set; }
    public string? CryptoKey { get; set; }
}

/// <summary>
/// Carries no crypto type or key, only the path.
/// </summary>
class ClearPackagesFileArgs
{
    public string? PackagesFile { get; set; }
}

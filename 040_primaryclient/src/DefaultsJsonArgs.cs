/*
 * Option holders for the defaults JSON commands. The create variant inherits the package creation
 * options and adds mail, capture retry, primary connection and crypto settings; the list variant
 * only needs where the file is and how it is encrypted.
 */
using garretec.system.reflection;
using garretec.system.security.cryptography;

namespace primary_client;

/// <summary>
/// Unlike CreatePackagesArgs, this class tags MailUsername with Crypted and PrintMask, as it does
/// the primary username and password.
/// </summary>
public class CreateDefaultsJsonArgs : obdetia_model.PackageCreateArgs
{
    public string? ArgFile { get; set; }
    public string? DefaultsJson { get; set; }
    public CryptoType? Crypto { get; set; }
    public string? CryptoKey { get; set; }
    public string? MailServer { get; set; }
    public int? MailPort { get; set; }
    public bool? MailSsl { get; set; }
    [Crypted]
    [PrintMask]
    public string? MailUsername { get; set; }
    [Crypted]
    [PrintMask]
    public string? MailPassword { get; set; }
    public string? MailTo { get; set; }
    public string? MailFrom { get; set; }
    public int? CaptureRetryCount { get; set; }
    public string? PrimaryAddress { get; set; }
    [Crypted]
    [PrintMask]
    public string? PrimaryUsername { get; set; }
    [Crypted]
    [PrintMask]
    public string? PrimaryPassword { get; set; }
}

/// <summary>
/// Listing needs only the file locations and the crypto type and key to read them.
/// </summary>
public class ListDefaultsJsonArgs
{
    public string? ArgFile { get; set; }
    public string? DefaultsJson { get; set; }
    public CryptoType? Crypto { get; set; }
    public string? CryptoKey { get; set; }
}

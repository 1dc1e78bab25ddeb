/*
 * Option holders for the package commands and for certificate creation. CreatePackagesArgs mirrors
 * the parameters of PackageCreator.CreatePackages and is itself passed there, so its inherited
 * package options are coalesced into every package sent. The status and wait classes carry the
 * batch job Id and a JobFilter that PackageCreator hands to BatchReport.
 */
using garretec.system.reflection;
using garretec.system.security.cryptography;

namespace primary_client;

/// <summary>
/// Besides supplying the separate values, the whole object is passed as createPackageArgs and
/// coalesced into each CreatePackage after the arguments file is merged in.
/// </summary>
public class CreatePackagesArgs : obdetia_model.PackageCreateArgs
{
    public string? PrimaryAddress { get; set; }
    [Crypted]
    [PrintMask]
    public string? PrimaryUsername { get; set; }
    [Crypted]
    [PrintMask]
    public string? PrimaryPassword { get; set; }
    public string? PackagesFile { get; set; }
    public string? ArgFile { get; set; }
    public string? DefaultsJson { get; set; }
    public CryptoType? Crypto { get; set; }
    [Crypted]
    [PrintMask]
    public string? CryptoKey { get; set; }
    /// <summary>
    /// When true, CreatePackages polls the batch job until it is done; null counts as false.
    /// </summary>
    public bool? WaitForDone { get; set; }
    public string? MailServer { get; set; }
    public int? MailPort { get; set; }
    public bool? MailSsl { get; set; }
    public string? MailUsername { get; set; }
    [Crypted]
    [PrintMask]
    public string? MailPassword { get; set; }
    public string? MailTo { get; set; }
    public string? MailFrom { get; set; }
    /// <summary>
    /// Passed unchanged into CreatePackagesParams.CaptureRetryCount.
    /// </summary>
    public int? CaptureRetryCount { get; set; }
    /// <summary>
    /// Given to BatchReport only for the in-progress reports while waiting; final reports use no
    /// filter.
    /// </summary>
    public string? JobFilter { get; set; }
}

public class StatusPackagesArgs
{
    public string? PrimaryAddress { get; set; }
    [Crypted]
    [PrintMask]
    public string? PrimaryUsername { get; set; }
    [Crypted]
    [PrintMask]
    public string? PrimaryPassword { get; set; }
    /// <summary>
    /// Batch job id handed to PrimaryClient.GetBatchJob.
    /// </summary>
    public string? Id { get; set; }
    public string? DefaultsJson { get; set; }
    public CryptoType? Crypto { get; set; }
    [Crypted]
    [PrintMask]
    public string? CryptoKey { get; set; }
    public string? JobFilter { get; set; }
}

/// <summary>
/// Same fields as StatusPackagesArgs.
/// </summary>
class WaitPackagesArgs
{
    public string? PrimaryAddress { get; set; }
    [Crypted]
    [PrintMask]
    public string? PrimaryUsername { get; set; }
    [Crypted]
    [PrintMask]
    public string? PrimaryPassword { get; set; }
    public string? Id { get; set; }
    public string? DefaultsJson { get; set; }
    public CryptoType? Crypto { get; set; }
    [Crypted]
    [PrintMask]
    public string? CryptoKey { get; set; }
    public string? JobFilter { get; set; }
}

class CreateCertificateArgs
{
    public string? CertificateFile { get; set; }
    [PrintMask]
    [Crypted]
    public string? CertificatePassword { get; set; }
}

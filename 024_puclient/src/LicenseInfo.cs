namespace pu_client;

/// <summary>
/// Public licence data read without logging in. Every field is kept as text, as the service sends
/// it, and no field is parsed.
/// </summary>
public class LicenseInfo
{
    public string? RegisteredTo { get; set; }
    public string? LicenseMode { get; set; }
    public string? LicenseProduct { get; set; }
    public string? SupportEnds { get; set; }
    public string? TotalLicenses { get; set; }
    public string? UsedLicenses { get; set; }
    public string? Evalutation { get; set; }
    public string? ConsoleVersion { get; set; }
    public string? IsTrialExpired { get; set; }
    public string? IsTrial { get; set; }
    public string? IsProUOnly { get; set; }
    public string? IsFlexOnly { get; set; }
}

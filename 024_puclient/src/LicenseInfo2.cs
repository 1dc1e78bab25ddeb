namespace pu_client;

/// <summary>
/// Licensing data that needs a login. Each field carries a display name next to its value.
/// </summary>
public class LicenseInfo2
{
    public PerformanceSpec<string>? Mode { get; set; }
    public PerformanceSpec<string>? Organization { get; set; }
    public PerformanceSpec<string>? ContactName { get; set; }
    public PerformanceSpec<string>? ContactEmail { get; set; }
    public PerformanceSpec<string>? ContactNumber { get; set; }
    public PerformanceSpec<string>? LicenseType { get; set; }
    public PerformanceSpec<string>? ProductType { get; set; }
    public PerformanceSpec<string>? MaxUsers { get; set; }
    public PerformanceSpec<string>? UsedLicensed { get; set; }
    public PerformanceSpec<string>? ValidUntil { get; set; }
}

/// <summary>
/// A name and value pair. The primary constructor parameters seed properties that can be set later,
/// so the deserializer can still fill them.
/// </summary>
public class PerformanceSpec<T>(string name, T value)
{
    public string Name { get; set; } = name;
    public T Value { get; set; } = value;
}

/*
 * Builds the service's AppSettings from two optional JSON files in the application base directory:
 * the generic appsettings.json and one named after the assembly. AppSettingsReader.Load reads both
 * files and resolves each key into a nullable property. It then hands the assembled object to
 * PropertyCryptor.Decrypt and returns it. Print passes an already loaded instance to Printer.
 * Because both files are optional, a missing file or key leaves the matching property null instead
 * of failing.
 */
using garretec.system.reflection;
using garretec.system.security.cryptography;
using Microsoft.Extensions.Configuration;
using primary_service.Internal;

namespace primary_service.Configuration;

/// <summary>
/// Resolved settings. Every property is nullable, so callers can tell a value that was absent or
/// unparseable from one that was set.
/// </summary>
internal class AppSettings
{
    public string? LogPath { get; set; }
    public string? LogLevel { get; set; }
    public int? Port { get; set; }
    public bool? EnableSwagger { get; set; }
    public int? ReleaseResourceDelayMs { get; set; }
    public int? CreatePackagesPollResourceIntervalMs { get; set; }
    public int? CreatePackagesPollActionStatusIntervalMs { get; set; }
    public int? CreatePackagesMaxIdleTimeMs { get; set; }
    public int? CreatePackagesMaxJobTimeMs { get; set; }
    /// <summary>
    /// When AuthUsername and AuthPassword are both null or empty, UserService turns credential
    /// checking off. Either one being set turns it on.
    /// </summary>
    [Crypted]
    public string? AuthUsername { get; set; }
    [PrintMask]
    [Crypted]
    public string? AuthPassword { get; set; }
    public string? CertificateFile { get; set; }
    [PrintMask]
    [Crypted]
    public string? CertificatePassword { get; set; }
}

internal class AppSettingsReader
{
    /// <summary>
    /// Builds two separate configuration roots instead of one layered builder, so each lookup below
    /// can choose its source explicitly and decide per key which file wins.
    /// </summary>
    public static AppSettings Load()
    {
        garretec.log.Log.MethodParams();

        //reads appsettings.json from the folder where the executable is.
        var appSettingsFromParentDir = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();
        //reads the assembly specific appsettings.json from the executable's folder. Its values take
        //precedence over the ones from appsettings.json
        var appSettingsFromExeDir = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile($"{typeof(AppSettings).Assembly.GetName().Name}.appsettings.json", optional: true)
            .Build();

        // When neither file sets a log path it stays null, and the console host's default folder is
        // used.
        string? logPath = appSettingsFromExeDir["Logging:LogPath"] ?? appSettingsFromParentDir["Logging:LogPath"];
        // Keys use the configuration colon path for nested JSON, so
        // {"Logging":{"LogLevel":{"Default":"Information"}}} reads as "Information". The
        // assembly-specific file wins when it has the key.
        string? logLevel = appSettingsFromExeDir["Logging:LogLevel:Default"] ?? appSettingsFromParentDir["Logging:LogLevel:Default"];

        // The numeric and boolean settings below are read only from the assembly-specific file, so
        // a value that appears only in appsettings.json is ignored. TryParse returns false for a
        // missing key or for text like "80a", which leaves the property null. For example, "Port":
        // 8080 gives 8080, while "Port": "80a" gives null.
        int? Port = null;
        if (int.TryParse(appSettingsFromExeDir["Port"], out int port))
            Port = port;

        bool? enableSwagger = null;
        if (bool.TryParse(appSettingsFromExeDir["EnableSwagger"], out bool enableSwaggerValue))
            enableSwagger = enableSwaggerValue;

        int? releaseResourceDelayMs = null;
        if (int.TryParse(appSettingsFromExeDir["ReleaseResourceDelayMs"], out int releaseResourceDelayMsValue))
            releaseResourceDelayMs = releaseResourceDelayMsValue;

        int? createPackagesPollResourceIntervalMs = null;
        if (int.TryParse(appSettingsFromExeDir["CreatePackagesPollResourceIntervalMs"], out int createPackagesPollResourceIntervalMsValue))
            createPackagesPollResourceIntervalMs = createPackagesPollResourceIntervalMsValue;

        int? createPackagesPollActionStatusIntervalMs = null;
        if (int.TryParse(appSettingsFromExeDir["CreatePackagesPollActionStatusIntervalMs"], out int createPackagesPollActionStatusIntervalMsValue))
            createPackagesPollActionStatusIntervalMs = createPackagesPollActionStatusIntervalMsValue;

        int? createPackagesMaxIdleTimeMs = null;
        if (int.TryParse(appSettingsFromExeDir["CreatePackagesMaxIdleTimeMs"], out int createPackagesMaxIdleTimeMsValue))
            createPackagesMaxIdleTimeMs = createPackagesMaxIdleTimeMsValue;

        int? createPackagesMaxJobTimeMs = null;
        if (int.TryParse(appSettingsFromExeDir["CreatePackagesMaxJobTimeMs"], out int createPackagesMaxJobTimeMsValue))
            createPackagesMaxJobTimeMs = createPackagesMaxJobTimeMsValue;

        // Credential and certificate settings fall back to appsettings.json whenever the
        // assembly-specific file lacks the key.
        string? AuthUsername = appSettingsFromExeDir["AuthUsername"] ?? appSettingsFromParentDir["AuthUsername"];
        string? AuthPassword = appSettingsFromExeDir["AuthPassword"] ?? appSettingsFromParentDir["AuthPassword"];
        string? CertificateFile = appSettingsFromExeDir["CertificateFile"] ?? appSettingsFromParentDir["CertificateFile"];
        string? CertificatePassword = appSettingsFromExeDir["CertificatePassword"] ?? appSettingsFromParentDir["CertificatePassword"];

        AppSettings appSettings = new()
        {
            LogPath = logPath,
            LogLevel = logLevel,
            Port = Port,
            EnableSwagger = enableSwagger,
            ReleaseResourceDelayMs = releaseResourceDelayMs,
            CreatePackagesPollResourceIntervalMs = createPackagesPollResourceIntervalMs,
            CreatePackagesPollActionStatusIntervalMs = createPackagesPollActionStatusIntervalMs,
            CreatePackagesMaxIdleTimeMs = createPackagesMaxIdleTimeMs,
            CreatePackagesMaxJobTimeMs = createPackagesMaxJobTimeMs,
            AuthUsername = AuthUsername,
            AuthPassword = AuthPassword,
            CertificateFile = CertificateFile,
            CertificatePassword = CertificatePassword
        };
        // Decryption runs once on the fully resolved object, so values taken from either file pass
        // through it before Load returns.
        PropertyCryptor.Decrypt(appSettings, default(CryptoType), null!, true, true);
        return appSettings;
    }

    /// <summary>
    /// Writes the given settings through Printer to the caller's writer. It does not load them
    /// itself.
    /// </summary>
    public static void Print(AppSettings appSettings, TextWriter writer)
    {
        Printer.Print(appSettings, writer);
    }
}

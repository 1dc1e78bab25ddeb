/*
 * Reads the log path and default log level from two optional JSON files next to the executable. It
 * also converts a Microsoft.Extensions.Logging level name into the garretec.log level that the
 * console app uses. Load builds two separate configurations and merges them key by key, so each
 * setting can come from a different file. Program calls Load once at startup, and calls Translate
 * on the loaded level only when the command line gives no level.
 */
using garretec.system.reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace receiver_mock;

/// <summary>
/// Both properties stay null when neither file supplies the key.
/// </summary>
internal class AppSettings
{
    public string LogPath { get; set; }
    public string LogLevel{ get; set; }

    // construction

    public static AppSettings Load()
    {
        // Each file gets its own configuration so that the per-key ?? below decides precedence,
        // and optional: true means a missing file is not an error.
        var defaultConfig = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile("appsettings.json", true)
            .Build();

        var machineConfig = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile($"{typeof(AppSettings).Assembly.GetName().Name}.appsettings.json", true)
            .Build();

        // The assembly-named file (for example "receiver-mock.appsettings.json") is checked first,
        // so it overrides appsettings.json. A missing file or key yields null and falls through to
        // the next source; with neither, the console app's default log folder applies.
        string? logPath  = machineConfig["Logging:LogPath"]        ?? defaultConfig["Logging:LogPath"];
        string? logLevel = machineConfig["Logging:LogLevel:Default"] ?? defaultConfig["Logging:LogLevel:Default"];

        return new AppSettings {LogPath = logPath, LogLevel = logLevel};
    }

    public void Print(TextWriter writer)
    {
        Printer.Print(this, writer, null);
    }

    // Microsoft.Extensions.Logging.LogLevel does not have a 1-1 correspondence with lw.log.LogLevel
    public static garretec.log.LogLevel Translate(string logLevel)
    {
        // Matching ignores case, so "warning" works. A null or unknown name fails to parse and
        // falls back to None, which maps to garretec None.
        var translated  = Enum.TryParse(typeof(Microsoft.Extensions.Logging.LogLevel), logLevel, true, out object msLogLevel);
        var msLevel     = translated ? (Microsoft.Extensions.Logging.LogLevel)msLogLevel : Microsoft.Extensions.Logging.LogLevel.None;

        // A numeric string such as "3" parses as Warning, but an undefined number such as "9" also
        // parses and reaches the default arm, which throws.
        return msLevel switch
        {
            Microsoft.Extensions.Logging.LogLevel.None          => garretec.log.LogLevel.None,
            Microsoft.Extensions.Logging.LogLevel.Trace         => garretec.log.LogLevel.Trace,
            Microsoft.Extensions.Logging.LogLevel.Debug         => garretec.log.LogLevel.Trace,
            Microsoft.Extensions.Logging.LogLevel.Information   => garretec.log.LogLevel.Info,
            Microsoft.Extensions.Logging.LogLevel.Warning       => garretec.log.LogLevel.Warning,
            Microsoft.Extensions.Logging.LogLevel.Error         => garretec.log.LogLevel.Error,
            Microsoft.Extensions.Logging.LogLevel.Critical      => garretec.log.LogLevel.None,
            _ => throw new ArgumentException($"unexpected msLogLevel '{msLevel}'")
        };
    }
}

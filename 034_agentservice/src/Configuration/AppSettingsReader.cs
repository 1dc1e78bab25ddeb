/*
 * Builds an AppSettings from two optional JSON files in the application's base folder: a shared
 * appsettings.json and one named after the assembly. It then decrypts the result. String settings
 * prefer the assembly-named file and fall back to the shared one, while the numeric and boolean
 * settings are read from the assembly-named file only.
 */
using garretec.log;
using garretec.system.security.cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace agent_service.Configuration
{
  internal class AppSettingsReader
  {
    public static AppSettings Load()
    {
      Log.MethodParams();

      // Both files are optional, so a missing file gives an empty configuration, and every lookup
      // on it returns null rather than throwing.
      var config = new ConfigurationBuilder()
      .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
      .AddJsonFile("appsettings.json", optional: true)
      .Build();

      var localConfig = new ConfigurationBuilder()
      .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
      .AddJsonFile(typeof(AppSettings).Assembly.GetName().Name + ".appsettings.json", optional: true)
      .Build();

      // When no path is configured it stays null, and the console host's default folder is used.
      string? logPath = localConfig["Logging:LogPath"] ?? config["Logging:LogPath"];
      // Same precedence as the log path: a local "Warning" wins over a shared "Debug". The value
      // is passed on as raw text and is not parsed here.
      string? logLevel = localConfig["Logging:LogLevel:Default"] ?? config["Logging:LogLevel:Default"];

      int? port = null;
      // A missing key, or text such as "abc", fails TryParse and leaves the port null, with no
      // fallback to the shared file.
      if (int.TryParse(localConfig["Port"], out int portValue))
      {
        port = portValue;
      }

      bool? enableSwagger = null;
      if (bool.TryParse(localConfig["EnableSwagger"], out bool enableSwaggerValue))
      {
        enableSwagger = enableSwaggerValue;
      }

      int? releaseResourceDelayMs = null;
      if (int.TryParse(localConfig["ReleaseResourceDelayMs"], out int releaseResourceDelayMsValue))
      {
        releaseResourceDelayMs = releaseResourceDelayMsValue;
      }

      var authUsername = localConfig["AuthUsername"] ?? config["AuthUsername"];
      var authPassword = localConfig["AuthPassword"] ?? config["AuthPassword"];
      var certificateFile = localConfig["CertificateFile"] ?? config["CertificateFile"];
      var certificateFilePassword = localConfig["CertificatePassword"] ?? config["CertificatePassword"];

      var appSettings = new AppSettings
      {
        LogPath = logPath,
        LogLevel = logLevel,
        Port = port,
        EnableSwagger = enableSwagger,
        ReleaseResourceDelayMs = releaseResourceDelayMs,
        AuthUsername = authUsername,
        AuthPassword = authPassword,
        CertificateFile = certificateFile,
        CertificatePassword = certificateFilePassword
      };

      // Runs on the finished object, so values from either file are handled alike.
      appSettings.Decrypt();

      return appSettings;
    }
  }
}

/*
 * Mirrors the layout of the assembly-named settings JSON file so it can be read and written whole.
 * This includes the nested Logging section and keys such as AllowedHosts that AppSettings leaves
 * out.
 */
using System.Text.Json.Serialization;
using garretec.system.reflection;
using garretec.system.security.cryptography;

namespace agent_service.Configuration
{
  internal class RawAppSettings
  {
    public class LoggingData
    {
      public string? LogPath { get; set; }
      public LogLevelData? LogLevel { get; set; }

      public class LogLevelData
      {
        public string? Default { get; set; }
        public string? Microsoft { get; set; }

        /// <summary>
        /// The JSON key contains dots, which a C# property name cannot, so the attribute binds it
        /// to Lifetime.
        /// </summary>
        [JsonPropertyName("Microsoft.Hosting.Lifetime")]
        public string? Lifetime { get; set; }
      }
    }

    public LoggingData? Logging { get; set; }
    public string? AllowedHosts { get; set; }
    public int? Port { get; set; }
    public bool? EnableSwagger { get; set; }
    public int? ReleaseResourceDelayMs { get; set; }
    [PrintMask]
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
}

/*
 * Holds the service settings once loaded, with every value nullable so that an absent or
 * unparsable setting stays null. The credential and certificate-password properties carry the
 * Crypted attribute, and AppSettingsReader.Load calls Decrypt on the filled object.
 */
using garretec.system.reflection;
using garretec.system.security.cryptography;

namespace agent_service.Configuration
{
  internal class AppSettings
  {
    public string? LogPath { get; set; }
    public string? LogLevel { get; set; }
    public int? Port { get; set; }
    public bool? EnableSwagger { get; set; }
    public int? ReleaseResourceDelayMs { get; set; }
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

/*
 * Describes the assembly-specific settings file as it sits on disk and reads or writes it as a
 * whole. RawAppSettingsSerializer.Load deserializes the file and decrypts only on request. Save
 * runs encryption on the object by default and then serializes it to the file. Both default to the
 * path from File, which is the same file AppSettingsReader reads as its overriding source.
 */
using garretec.system.reflection;
using garretec.system.security.cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using garretec.log;
using garretec.system.text.json;

namespace primary_service.Configuration;

/// <summary>
/// Unlike AppSettings, this class keeps the nested Logging section and AllowedHosts, so the file's
/// full shape is carried through a save.
/// </summary>
internal class RawAppSettings
{
    public class LoggingData
    {
        public class LogLevelData
        {
            public string? Default { get; set; }
            public string? Microsoft { get; set; }

            /// <summary>
            /// Maps the dotted JSON key onto a plain property name.
            /// </summary>
            [JsonPropertyName("Microsoft.Hosting.Lifetime")]
            public string? Lifetime { get; set; }
        }

        public string? LogPath { get; set; }
        public LogLevelData? LogLevel { get; set; }
    }
    public LoggingData? Logging { get; set; }
    public string? AllowedHosts { get; set; }
    public int? Port { get; set; }
    public bool? EnableSwagger { get; set; }
    public int? ReleaseResourceDelayMs { get; set; }
    public int? CreatePackagesPollResourceIntervalMs { get; set; }
    public int? CreatePackagesPollActionStatusIntervalMs { get; set; }
    public int? CreatePackagesMaxIdleTimeMs { get; set; }
    public int? CreatePackagesMaxJobTimeMs { get; set; }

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

internal static class RawAppSettingsSerializer
{
    /// <summary>Load app settings from a file</summary>
    public static RawAppSettings Load(string? file = null, bool decrypt = false)
    {
        // A null file means the default path from File().
        file ??= File();
        Log.MethodParams(file, decrypt);

        RawAppSettings result = JsonSerializerUtil.DeserializeFile<RawAppSettings>(file);
        // Decryption is off by default, so callers get the values as stored unless they ask for
        // it.
        if (decrypt)
            PropertyCryptor.Decrypt(result, default(CryptoType), null!, true, true);

        return result;
    }

    /// <summary>Save app settings to a file</summary>
    public static void Save(RawAppSettings data, string? file = null, bool encrypt = true)
    {
        file ??= File();
        Log.MethodParams(data, file, encrypt);

        // Encryption is on by default, so a plain Save runs PropertyCryptor.Encrypt on data before
        // it is written.
        if (encrypt)
            PropertyCryptor.Encrypt(data, default(CryptoType), null!, true, true);

        JsonSerializerUtil.SerializeToFile(file, data);
    }

    public static string File()
    {
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{typeof(AppSettings).Assembly.GetName().Name}.appsettings.json");
        return file;
    }
}

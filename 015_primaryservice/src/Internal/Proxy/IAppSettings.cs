/*
 * Read-only view of the service settings. The four CreatePackages timings are non-nullable here,
 * unlike the optional values around them.
 */
namespace primary_service.Internal.Proxy;

public interface IAppSettings
{
    string? LogPath { get; }
    string? LogLevel { get; }
    int? Port { get; }
    bool? EnableSwagger { get; }
    int? ReleaseResourceDelayMs { get; }
    int CreatePackagesPollResourceIntervalMs { get; }
    int CreatePackagesPollActionStatusIntervalMs { get; }
    int CreatePackagesMaxIdleTimeMs { get; }
    int CreatePackagesMaxJobTimeMs { get; }

}

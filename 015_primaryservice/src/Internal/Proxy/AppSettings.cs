/*
 * Reads each setting from Program.AppSettings on every access, so missing settings give null for
 * the optional values. The polling intervals and time limits never return null, because they fall
 * back to the Program defaults when the settings object or the value is missing.
 */
using garretec.log;

namespace primary_service.Internal.Proxy;

public class AppSettings : IAppSettings
{
  public string LogPath => primary_service.Program.AppSettings?.LogPath;

  public string LogLevel => primary_service.Program.AppSettings?.LogLevel;

  public int? Port => primary_service.Program.AppSettings?.Port;

  public bool? EnableSwagger => primary_service.Program.AppSettings?.EnableSwagger;

  public int CreatePackagesPollResourceIntervalMs => primary_service.Program.AppSettings?.CreatePackagesPollResourceIntervalMs ?? primary_service.Program.DefaultCreatePackagesPollResourceIntervalMs;

  public int CreatePackagesPollActionStatusIntervalMs => primary_service.Program.AppSettings?.CreatePackagesPollActionStatusIntervalMs ?? primary_service.Program.DefaultCreatePackagesPollActionStatusIntervalMs;

  /// <summary>
  /// Unlike the intervals, this delay has no default and stays null when unset.
  /// </summary>
  public int? ReleaseResourceDelayMs => primary_service.Program.AppSettings?.ReleaseResourceDelayMs;

  public  int CreatePackagesMaxIdleTimeMs => primary_service.Program.AppSettings?.CreatePackagesMaxIdleTimeMs ?? primary_service.Program.DefaultCreatePackagesMaxIdleTimeMs;// two hours

  public int CreatePackagesMaxJobTimeMs => primary_service.Program.AppSettings?.CreatePackagesMaxJobTimeMs ?? primary_service.Program.DefaultCreatePackagesMaxJobTimeMs; // one hour
}

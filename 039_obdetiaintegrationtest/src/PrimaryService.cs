/*
 * Starts primary-service.exe in the background with a log level, a log path and a
 * ReleaseResourceDelayMs of 5000, keeps the process statically and kills it in Stop.
 */
using System.Diagnostics;
using garretec.log;

namespace obdetia_integration_test;

internal static class PrimaryService
{
    private const string Exe = "primary-service.exe";
    private static Process? _primaryProcess;

    public static void Start(LogLevel? logLevel, string logPath)
    {
        _primaryProcess = Util.RunAsync(Exe, $"/loglevel {logLevel} /logpath \"{logPath}\" /ReleaseResourceDelayMs \"{5_000}\"");
    }

    public static void Stop()
    {
        Util.TryKill(_primaryProcess);
    }
}

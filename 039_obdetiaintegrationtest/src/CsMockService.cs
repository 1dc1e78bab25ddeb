/*
 * Starts cs-mock.exe in the background with a log level and log path, keeps the process
 * statically, and kills it in Stop.
 */
using System.Diagnostics;
using garretec.log;

namespace obdetia_integration_test;

internal static class CsMockService
{
    private const string Exe = "cs-mock.exe";
    private static Process? _process;

    public static void Start(LogLevel? logLevel, string logPath)
    {
        _process = Util.RunAsync(Exe, $"/loglevel {logLevel} /logpath \"{logPath}\"");
    }

    public static void Stop()
    {
        Util.TryKill(_process);
    }
}

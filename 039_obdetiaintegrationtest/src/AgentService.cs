/*
 * Starts agent-service.exe in the background with a log level, a log path and a
 * ReleaseResourceDelayMs of 2500, keeps the process statically and kills it in Stop.
 */
using System.Diagnostics;
using garretec.log;

namespace obdetia_integration_test;

internal static class AgentService
{
    private const string Exe = "agent-service.exe";
    private static Process? _process;

    public static void Start(LogLevel? logLevel, string logPath)
    {
        _process = Util.RunAsync(Exe, $"/loglevel {logLevel} /logpath \"{logPath}\" /ReleaseResourceDelayMs \"{2_500}\"");
    }

    public static void Stop()
    {
        Util.TryKill(_process);
    }
}

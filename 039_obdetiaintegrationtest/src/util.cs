/*
 * Assertion helpers that throw a plain Exception on failure, plus process launchers: RunSync
 * blocks until the child exits and returns its exit code, while RunAsync returns a running process
 * to be stopped later with TryKill.
 */
using System.Diagnostics;
using garretec.log;

namespace obdetia_integration_test;

internal static class Util
{
    /// <summary>
    /// msg comes after the values; for example, expected 0 and actual 1 give "expected: 0, actual:
    /// 1 " followed by msg.
    /// </summary>
    public static void AssertAreEqual(int expected, int actual, string msg = "")
    {
        if (expected != actual)
        {
            throw new Exception($"expected: {expected}, actual: {actual} {msg}");
        }
    }

    public static void AssertIsTrue(bool condition, string msg)
    {
        if (!condition) throw new Exception("assertion is not true : " + msg);
    }

    /// <summary>
    /// The whole string becomes the command line, so any quoting must already be in args.
    /// </summary>
    public static int RunSync(string file, string args)
    {
        Log.Debug($"starting sync process '{file}' '{args}'");
        using var process = new Process();
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.FileName = file;
        process.StartInfo.Arguments = args;
        process.Start();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Each entry goes into ArgumentList, where the runtime quotes it as needed, so a value with
    /// spaces reaches the child as one argument.
    /// </summary>
    public static int RunSync(string file, IEnumerable<string> args)
    {
        Log.Debug($"starting sync process '{file}' '{args}'");
        using var process = new Process();
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.FileName = file;
        foreach (var arg in args) process.StartInfo.ArgumentList.Add(arg);
        process.Start();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Looks for exe in the current directory and throws FileNotFoundException with that full path
    /// if it is missing. It returns without waiting, and the caller must keep the process so it can
    /// be killed later.
    /// </summary>
    public static Process RunAsync(string exe, string args)
    {
        Log.Debug($"starting async process '{exe}' '{args}'");
        var app = Path.Combine(Directory.GetCurrentDirectory(), exe);
        if (!File.Exists(app))
        {
            throw new FileNotFoundException(app);
        }

        var process = new Process
        {
            StartInfo =
            {
                WorkingDirectory = "",
                UseShellExecute = false, // waits on app exit if true
                CreateNoWindow = true,
                FileName = exe,
                Arguments = args
            }
        };

        process.Start();
        return process;
    }

    /// <summary>
    /// A null process does nothing, and any exception from Kill is swallowed, so repeated stops
    /// during cleanup cannot throw.
    /// </summary>
    public static void TryKill(Process? process)
    {
        try
        {
            process?.Kill();
        }
        catch
        {
            // ignored
        }
    }
}

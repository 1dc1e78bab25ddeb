/*
 * Runs a console command inside a common wrapper. Arguments are parsed first, and a help request
 * returns early. Otherwise logging is configured from the arguments, a header and the arguments
 * are logged, the command runs, and its result and duration are logged. The two Main overloads
 * differ in how parsing produces the command to run. Any exception is logged, shown on the console
 * and rethrown, and the log is flushed on every exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using garretec.arg_parser;
using garretec.log;
using garretec.system.reflection;
using garretec.system.security.cryptography;

namespace garretec.system.console_app;

public static class Program
{
    /// <summary>
    /// On Windows the %temp% variable is kept literal and expanded later by
    /// Environment.ExpandEnvironmentVariables, so both branches name a folder under the temporary
    /// directory.
    /// </summary>
    private static string DefaultLogPath => OperatingSystem.IsWindows() ? @"%temp%\obdetia" : Path.Combine(Path.GetTempPath(), "obdetia");

    public static int Main<TArgs, TProgram>(string[] args, Func<TArgs, bool> getHelp, Func<TArgs, LogLevel?> getLogLevel, Func<TArgs, string> getLogPath, Func<TArgs, string> getCommand, Action<TextWriter> printHelp, Func<TArgs, int> runCommand, Func<string[], TArgs>? parse = null) where TArgs : new()
    {
        try
        {
            var sw = new Stopwatch();
            sw.Start();

            // Without a custom parser, the generic Args.Parse builds TArgs directly from the raw
            // args.
            var arguments = parse == null ? Args.Parse<TArgs>(args) : parse(args);

            // Help is printed before logging is configured, so a help request writes no log
            // entries and returns exit code 0.
            if (getHelp(arguments))
            {
                printHelp(Log.ConsoleWriter);
                return 0;
            }

            Log.LogSubName = typeof(TProgram).Assembly.GetName().Name + ".exe.log";
            // A null log path falls back to "%temp%\obdetia". Environment variables in either value
            // are expanded before use.
            Log.LogPath = Environment.ExpandEnvironmentVariables(getLogPath(arguments) ?? DefaultLogPath);
            // When no level is given, the level defaults to Debug.
            Log.LogLevel = getLogLevel(arguments) ?? LogLevel.Debug;

            Log.Debug("");
            Log.Debug("---------------------------------------------------------------------");
            Log.Info($"command     : " + getCommand(arguments));
            Log.Debug($"application : {typeof(TProgram).Assembly.GetName().Name} v{typeof(TProgram).Assembly.GetName().Version}");
            Log.Debug($"start time  : {DateTime.Now:yyyy-MM-dd HH:mm:ss fff}");
            Log.Debug($"user        : " + (OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName));
            Printer.Print(arguments, Log.DebugWriter);

            // The command's return value is passed back unchanged as this method's exit code.
            var result = runCommand(arguments);

            sw.Stop();
            Log.Debug($"finish time : {DateTime.Now:yyyy-MM-dd HH:mm:ss fff}");
            Log.Debug($"duration    : {sw.Elapsed}");
            Log.Info($"result      : {result}");

            return result;
        }

        catch (Exception ex)
        {
            // Logging can itself fail here, so a nested handler falls back to the console. In
            // either case, throw rethrows the original exception.
            try
            {
                Log.Fatal($"fatal error : {ex}");
                Console.WriteLine(ex.Message);
            }
            catch (Exception x)
            {
                Console.WriteLine("last chance error things went really wrong");
                Console.WriteLine(x);
            }
            throw;
        }
        finally
        {
            // Runs after success, after the early help return and after a rethrown exception
            // alike.
            Log.Flush();
        }
    }

    /// <summary>
    /// Splits the raw args into the wrapper's own arguments, an object with the command's arguments
    /// (used here only for logging) and the function to run.
    /// </summary>
    public delegate void ParseFunc<TCmdArgs>(string[] args, out TCmdArgs commandArgs, out object functionArgs, out Func<int> function);

    public static int Main<TCmdArgs, TProgram>(string[] args, Func<TCmdArgs, bool> getHelp, Func<TCmdArgs, LogLevel?> getLogLevel, Func<TCmdArgs, string> getLogPath, ParseFunc<TCmdArgs> parse) where TCmdArgs : new()
    {
        try
        {
            var sw = new Stopwatch();
            sw.Start();

            parse(args, out var commandArgs, out var functionArgs, out var function);

            if (getHelp(commandArgs))
            {
                // On help, the parsed function runs at once, before any log setup, and its result
                // is returned without the log header or result lines.
                return function();
            }

            Log.LogSubName = typeof(TProgram).Assembly.GetName().Name + ".exe.log";
            var logPath = getLogPath(commandArgs);
            // Both the raw and the expanded log path are written to standard error, outside the
            // log.
            Console.Error.WriteLine("logPath : " + logPath);
            if (logPath == null) logPath = DefaultLogPath;
            Log.LogPath = Environment.ExpandEnvironmentVariables(logPath);
            Console.Error.WriteLine("Log.LogPath : " + Log.LogPath);
            Log.LogLevel = getLogLevel(commandArgs) ?? LogLevel.Debug;

            Log.Debug("");
            Log.Debug("---------------------------------------------------------------------");
            Log.Debug($"application : {typeof(TProgram).Assembly.GetName().Name} v{typeof(TProgram).Assembly.GetName().Version}");
            Log.Debug($"start time  : {DateTime.Now:yyyy-MM-dd HH:mm:ss fff}");
            Log.Debug($"user        : " + (OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName));
            Printer.Print(commandArgs, Log.DebugWriter);
            Printer.Print(functionArgs, Log.DebugWriter);

            var result = function();

            sw.Stop();
            Log.Debug($"finish time : {DateTime.Now:yyyy-MM-dd HH:mm:ss fff}");
            Log.Debug($"duration    : {sw.Elapsed}");
            Log.Info($"result      : {result}");

            return result;
        }

        catch (Exception ex)
        {
            try
            {
                Log.Fatal($"fatal error : {ex}");
                Console.WriteLine(ex.Message);
            }
            catch (Exception x)
            {
                Console.WriteLine("last chance error things went really wrong");
                Console.WriteLine(x);
            }
            throw;
        }
        finally
        {
            Log.Flush();
        }
    }

}

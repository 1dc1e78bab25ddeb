/*
 * Entry point for the cs-client command-line tool. Main passes the shared console-app runner the
 * argument type and selectors for the help request, log level, log path and command name. It also
 * passes two callbacks: PrintHelp for the usage text and RunCommand for the work. RunCommand sends
 * each command to CsWebClient for the service's web API, or to CsWinClient and Test for local
 * work. Missing string options become empty strings or null lists, as each target expects.
 */
namespace cs_client;

using garretec.log;
using garretec.system;
using garretec.system.console_app;
using garretec.system.text.json;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

internal class Program
{
    public static int Main(string[] args)
    {
        // A help request is either the Help command, which is also the default command, or the
        // Help flag set to true.
        return global::garretec.system.console_app.Program
            .Main<Arguments, Program>(args
            , a => a.Command == Command.Help || a.Help == true
            , a => a.LogLevel
            , a => a.LogPath
            , a => a.Command?.ToString()
            , PrintHelp, RunCommand);
    }

    public static void PrintHelp(TextWriter writer)
    {
        writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
        writer.WriteLine($"Usage    : cs-client [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
        writer.WriteLine($"Descr    : a tool to communicate with service lwlcontainerservice's rest api");
        writer.WriteLine($"Notes    : only works locally");
        // The command names listed here match the cases handled in RunCommand; the /File option of
        // Configure and Unconfigure becomes their config file path.
        writer.WriteLine($"Commands :");
        writer.WriteLine($"Help");
        writer.WriteLine($"   Display help");
        writer.WriteLine($"   Usage: cs-client Help");
        writer.WriteLine($"BeginCapture");
        writer.WriteLine($"   Begins recording of files system and registry changes");
        writer.WriteLine($"   Usage: cs-client BeginCapture /Folder <mountfolder> [/NoHCCapture]");
        writer.WriteLine($"EndCapture");
        writer.WriteLine($"   Ends recording of files system and registry changes");
        writer.WriteLine($"   Usage: cs-client EndCapture");
        writer.WriteLine($"DownloadCap");
        writer.WriteLine($"   Downloads the cap file associated with capture session");
        writer.WriteLine($"   Usage: cs-client DownloadCap /File <capFile>");
        writer.WriteLine($"Ping");
        writer.WriteLine($"   Verifies that we can communicate with the server");
        writer.WriteLine($"   Usage: cs-client Ping");
        writer.WriteLine($"CreateDiskShadow");
        writer.WriteLine($"   Creates a shadow of (remote) vhdx.  Note only cifs is currently support by this exe.");
        writer.WriteLine($"   Usage: cs-client CreateDiskShadow /LocalPath <vhdx> /RemotePath <vhdx>");
        writer.WriteLine($"GetDiskShadows");
        writer.WriteLine($"   Gets a list of disk shadows on the machine");
        writer.WriteLine($"   Usage: cs-client GetDiskShadows");
        writer.WriteLine($"DeleteDiskShadow");
        writer.WriteLine($"   Deletes the shadow of a (remote) vhdx");
        writer.WriteLine($"   Usage: cs-client DeleteDiskShadow /LocalPath <vhdx>");
        writer.WriteLine($"GetSentinelBlockSize");
        writer.WriteLine($"   Getis the sentinel block size");
        writer.WriteLine($"   Usage: cs-client GetSentinelBlockSize");
        writer.WriteLine($"Start");
        writer.WriteLine($"   Starts the service");
        writer.WriteLine($"   Usage: cs-client Start");
        writer.WriteLine($"Stop");
        writer.WriteLine($"   Stops the service");
        writer.WriteLine($"   Usage: cs-client Stop");
        writer.WriteLine($"Configure");
        writer.WriteLine($"   Adds to service's .config file");
        writer.WriteLine($"   Usage: cs-client Configure");
        writer.WriteLine($"             [/IgnoredFsPaths <path1,path2>]");
        writer.WriteLine($"             [/IgnoredRegPaths <path1,path2>]");
        writer.WriteLine($"             [/DifferentialPaths <path1,path2>]");
        writer.WriteLine($"             [/RecordFlexappData]");
        writer.WriteLine($"             [/EnableDynamicPriorityManagement]");
        writer.WriteLine($"             [/Restart]");
        writer.WriteLine($"             [/File <VirtFsService.exe.config>]");
        writer.WriteLine($"Unconfigure");
        writer.WriteLine($"   Removes from service's .config file");
        writer.WriteLine($"   Usage: cs-client Unconfigure");
        writer.WriteLine($"             [/IgnoredFsPaths <path1,path2>]");
        writer.WriteLine($"             [/IgnoredRegPaths <path1,path2>]");
        writer.WriteLine($"             [/DifferentialPaths <path1,path2>]");
        writer.WriteLine($"             [/RecordFlexappData]");
        writer.WriteLine($"             [/EnableDynamicPriorityManagement]");
        writer.WriteLine($"             [/Restart]");
        writer.WriteLine($"             [/File <VirtFsService.exe.config>]");
        writer.WriteLine($"Test");
        writer.WriteLine($"   Puts this program thru its paces (need cs service running, or cs-mock)");
        writer.WriteLine($"   Usage: cs-client Test ");
    }

    internal static int RunCommand(Arguments arguments)
    {
        // rc never changes, so every command that finishes returns 0. Only GetDiskShadows returns
        // early, with -1, and failures leave as exceptions thrown by the called methods.
        var rc = 0L;
    
        switch (arguments.Command)
        {
            case Command.BeginCapture:
                // A missing /Folder reaches the Validate.IsNotNullOrEmpty check in BeginCapture as
                // an empty string rather than null. NoHCCapture == true turns a missing flag into
                // false, which selects passive capture.
                CsWebClient.BeginCapture(arguments.Folder ?? "", arguments.NoHCCapture == true);
                break;
            case Command.EndCapture:
                CsWebClient.EndCapture();
                break;
            case Command.DownloadCap:
                // The cap file path comes from /File, the same option Configure uses for its
                // config file.
                CsWebClient.DownloadCapFile(arguments.File ?? "");
                break;
            case Command.Ping:
                CsWebClient.Ping();
                break;
            case Command.CreateDiskShadow:
                CsWebClient.CreateDiskShadow(arguments.LocalPath ?? "", arguments.RemotePath ?? "");
                break;
            case Command.GetDiskShadows:
                {
                    // A null list is treated as failure and returns -1; otherwise the shadows are
                    // printed as JSON to standard output and also logged at debug level.
                    var val = CsWebClient.GetDiskShadows();
                    if (val == null)
                    {
                        return -1;
                    }
                    var json = JsonSerializerUtil.SerializeToString(val);
                    Log.Debug(json);
                    Console.WriteLine(json);
                    break;
                }
            case Command.DeleteDiskShadow:
                CsWebClient.DeleteDiskShadow(arguments.LocalPath ?? "");
                break;
            case Command.GetSentinelBlockSize:
                {
                    // No config path is passed, so the block size is read from the sentinel tool's
                    // default config file.
                    var val = CsWinClient.GetSentinelBlockSize();
                    Log.Debug($"{val}");
                    Console.WriteLine(val);
                    break;
                }
            case Command.Start: CsWinClient.Start(); break;
            case Command.Stop: CsWinClient.Stop(); break;
            // Each list option is split on commas only, with no trimming, so "a, b" gives "a" and
            // " b". A missing option becomes null, and Configure leaves that setting alone.
            // arguments.File is the config file.
            case Command.Configure: CsWinClient.Configure(arguments.IgnoredFsPaths?.Split(',').ToList(), arguments.IgnoredRegPaths?.Split(',').ToList(), arguments.DifferentialPaths?.Split(',').ToList(), arguments.RecordFlexappData, arguments.EnableDynamicPriorityManagement, arguments.Restart, arguments.File); break;
            // Takes exactly the same arguments as Configure, so the flag options set values here
            // too.
            case Command.Unconfigure: CsWinClient.Unconfigure(arguments.IgnoredFsPaths?.Split(',').ToList(), arguments.IgnoredRegPaths?.Split(',').ToList(), arguments.DifferentialPaths?.Split(',').ToList(), arguments.RecordFlexappData, arguments.EnableDynamicPriorityManagement, arguments.Restart, arguments.File); break;
            // The test run receives TestFolder, which may be null.
            case Command.Test: Test.Run(arguments.TestFolder); break;
            case Command.Help:
                // Help output goes to Log.ConsoleWriter rather than straight to Console.
                PrintHelp(Log.ConsoleWriter);
                break;
            default:
                // A null Command also lands here, since it matches no case.
                throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
        }

        return (int)rc;
    }
}

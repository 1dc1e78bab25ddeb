/*
 * Entry point of the console tool. Main hands the argument array to the shared console-app runner,
 * together with selectors for help, log level, log path and log name, and with PrintHelp and
 * RunCommand as callbacks. RunCommand switches on the parsed command and calls the matching
 * PuClient or Test method. It writes results to standard output, either as an id or as JSON. It
 * returns 0 on success and -1 when a fetch yields null, and it lets exceptions propagate to the
 * runner. Test drives the tool end to end by calling Main again with argument arrays it builds
 * itself.
 */
using System;
using System.IO;
using garretec.arg_parser;
using garretec.log;
using garretec.system.console_app;
using garretec.system.text.json;

namespace pu_client;

internal class Program
{
    public static int Main(string[] args)
    {
        // The first lambda is true when the command is Help or when the Help flag is set, so the
        // flag counts as a help request alongside any command.
        return garretec.system.console_app.Program.Main<Arguments, Program>(args,
                          a => (a.Command == Command.Help) || (a.Help == true),
                          a => a.LogLevel,
                          a => a.LogPath,
                          a => a.Command == null ? null : a.Command.ToString(),  // logname
                          PrintHelp,
                          RunCommand,
                          null);
    }

    /// <summary>
    /// Writes the usage text to the given writer, with the assembly name and version read at run
    /// time. Bracketed parameters in the usage lines are optional. Main hands this method to the
    /// runner, and the Help case in RunCommand calls it directly.
    /// </summary>
    public static void PrintHelp(TextWriter writer)
    {
        writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
        writer.WriteLine($"Usage    : pu-client [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
        writer.WriteLine($"Descr    : a tool to communicate with service profileunity's rest api");

        writer.WriteLine($"Commands :");
        writer.WriteLine($"Help");
        writer.WriteLine($"   Display help");
        writer.WriteLine($"   Usage: pu-client Help");

        writer.WriteLine($"AddPackage");
        writer.WriteLine($"   Adds a package to the service");
        writer.WriteLine($"   Usage: pu-client AddPackage /File <file.json/.xml> /Address <https://server:port> /Username <user> /Password <pass>");

        writer.WriteLine($"RemovePackage");
        writer.WriteLine($"   Removes a package from the service");
        writer.WriteLine($"   Usage: pu-client RemovePackage /Id <id> /Address <https://server:port> /Username <user> /Password <pass>");
        
        writer.WriteLine($"GetPackage");
        writer.WriteLine($"   Retrieves a package from the service");
        writer.WriteLine($"   Usage: pu-client GetPackage /Id <id> [/File <file.json/.xml>] /Address <https://server:port> /Username <user> /Password <pass>");
        
        writer.WriteLine($"GetPackages");
        writer.WriteLine($"   Retrieves packages from the service");
        writer.WriteLine($"   Usage: pu-client GetPackages /Address <https://server:port> /Username <user> /Password <pass>");

        writer.WriteLine($"LicenseInfo");
        writer.WriteLine($"   Retrieves public license info from the service");
        writer.WriteLine($"   Usage: pu-client LicenseInfo /Address <https://server:port>");
        
        writer.WriteLine($"LicenseInfo2");
        writer.WriteLine($"   Retrieves private license info from the service");
        writer.WriteLine($"   Usage: pu-client LicenseInfo2 /Address <https://server:port> /Username <user> /Password <pass>");
        
        writer.WriteLine($"AddFlexAppToConfig");
        writer.WriteLine($"   Adds a package to an existing config");
        writer.WriteLine($"   Usage: pu-client AddFlexAppToConfig /Address <https://server:port> /Username <user> /Password <pass>");
        writer.WriteLine($"          /ConfigurationName <cname> [/FilterName <fname>] [/Description <descr>] /PackageName <pname> /PackageId <pid>");

        writer.WriteLine($"Test");
        writer.WriteLine($"   Puts this program thru its paces  (need pu service running, or pu-mock)");
        writer.WriteLine($"   Usage: pu-client Test [/TestFolder <testfolder>] /Address <https://server:port> /Username <user> /Password <pass>");
    }

    /// <summary>
    /// Runs one parsed command. Missing string options become empty strings before each call, so
    /// checking required values is left to the called methods. File for GetPackage, and FilterName
    /// and Description, are passed through as they are, because null there means not given.
    /// </summary>
    public static int RunCommand(Arguments arguments)
    {
        // Stays 0 on every path that reaches the final return; failures either return -1 early or
        // throw.
        var exitCode = 0L;

        switch (arguments.Command)
        {
            case Command.AddPackage:
                {
                    var flexAppPackage = PuClient.Add(arguments.File ?? "", arguments.Address ?? "", arguments.Username ?? "", arguments.Password ?? "");
                    // The id alone is written on one standard output line, and Test captures it as
                    // the new package id; a null result prints <null>.
                    Log.Debug($"{flexAppPackage?.Id ?? "<null>"}");
                    Console.WriteLine($"{flexAppPackage?.Id ?? "<null>"}");
                    break;
                }
            case Command.RemovePackage:
                {
                    PuClient.Remove(arguments.Id ?? "", arguments.Address ?? "", arguments.Username ?? "", arguments.Password ?? "");
                    break;
                }
            case Command.GetPackage:
                {
                    // When File is null the package is only printed, not saved.
                    var flexAppPackage = PuClient.Get(arguments.Id ?? "", arguments.File, arguments.Address ?? "", arguments.Username ?? "", arguments.Password ?? "");
                    // Get turns every exception from the service into null, so an unknown or
                    // deleted id ends here with exit code -1.
                    if (flexAppPackage == null)
                    {
                        return -1;
                    }

                    var json = JsonSerializerUtil.SerializeToString(flexAppPackage);
                    Log.Debug($"{json}");
                    Console.WriteLine($"{json}");
                    break;
                }
            case Command.GetPackages:
                {
                    // The overload without an id lists all packages; null covers both a failed
                    // call and a reply without rows.
                    var flexAppPackages = PuClient.Get(arguments.Address ?? "", arguments.Username ?? "", arguments.Password ?? "");
                    if (flexAppPackages == null)
                    {
                        return -1;
                    }

                    var json = JsonSerializerUtil.SerializeToString(flexAppPackages);
                    Log.Debug($"{json}");
                    Console.WriteLine($"{json}");
                    break;
                }
            case Command.LicenseInfo:
                {
                    // Needs only the address because this call does not authenticate; its
                    // exceptions are not caught here.
                    var all = PuClient.LicenseInfo(arguments.Address ?? "");
                    if (all == null)
                    {
                        return -1;
                    }

                    var json = JsonSerializerUtil.SerializeToString(all);
                    Log.Debug($"{json}");
                    Console.WriteLine($"{json}");
                    break;
                }
            case Command.LicenseInfo2:
                {
                    var all = PuClient.LicenseInfo2(arguments.Address ?? "", arguments.Username ?? "", arguments.Password ?? "");
                    if (all == null)
                    {
                        return -1;
                    }

                    var json = JsonSerializerUtil.SerializeToString(all);
                    Log.Debug($"{json}");
                    Console.WriteLine($"{json}");
                    break;
                }
            case Command.AddFlexAppToConfig:
                {
                    // The Boolean result is ignored because failure arrives as an exception.
                    PuClient.UpdateConfigWithFlexApp(arguments.ConfigurationName ?? "", arguments.FilterName, arguments.Description, arguments.PackageName ?? "", arguments.PackageId ?? "", arguments.Address ?? "", arguments.Username ?? "", arguments.Password ?? "");
                    break;
                }
            case Command.Test:
                {
                    Test.Run(arguments.TestFolder, arguments.Address ?? "", arguments.Username ?? "", arguments.Password ?? "");
                    break;
                }
            case Command.Help:
                {
                    // Prints the help text to the log's console writer, which the null-forgiving
                    // operator assumes is set.
                    PrintHelp(Log.ConsoleWriter!);
                    break;
                }
            default:
            {
                // Reached only with a null Command or a value outside the enum.
                throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
            }
        }

        return (int)exitCode;
    }
}

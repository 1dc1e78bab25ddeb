/*
 * Entry point of the installer. Main hands the arguments to a shared console runner together with
 * selectors for help, log level and log path, plus the Parse callback. Parse reads the command and
 * subcommand and returns the matching per-command options with a function that runs the command.
 * Help is served before the administrator check, and every other command is refused unless the
 * process is elevated. The small wrapper methods map each option class onto Installer or Eula
 * calls and turn their results into exit codes.
 */
using System.Diagnostics;
using System.Reflection;

using garretec.log;
using garretec.system.console_app;
using garretec.system.security.principal;

#nullable enable

namespace obdetia_installer;

class Program
{
    /// <summary>
    /// The first selector makes either the Help command or a true Help flag count as a help
    /// request.
    /// </summary>
    public static int Main(string[] args)
    {
        return garretec.system.console_app.Program.Main<CommandArgs, Program>(args,
            a => a.Command == Command.Help || a.Help is true,
            a => a.LogLevel,
            a => a.LogPath,
            Parse);
    }

    /// <summary>
    /// Writes the usage text to any writer, so the same text can go to the console and, when the
    /// installer runs from an extracted package, to a temp file.
    /// </summary>
    public static void PrintHelp(TextWriter writer)
    {
        writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
        writer.WriteLine("Usage    : obdetia-installer [command] [subcommand] [arguments]");
        writer.WriteLine("           [/LogPath <path>] (default %temp%\\obdetia)");
        writer.WriteLine("           [/LogLevel <level>] (default Debug)");
        writer.WriteLine("Descr    : Installer for FlexApp Packaging Automation (OBDETIA), includes .net core 5 runtime, if needed");
        writer.WriteLine("Note     : This installer MUST be run with elevated administrator privileges!");
        writer.WriteLine("Commands :");
        //
        // help
        //
        writer.WriteLine("Help");
        writer.WriteLine("   Display help");
        writer.WriteLine("   Usage: obdetia-installer Help");

        //
        // EULA
        //
        writer.WriteLine("Eula");
        writer.WriteLine("   Extracts the embedded End-User License Agreement (EULA) to disk for review");
        writer.WriteLine("   Usage: obdetia-installer Eula");
        writer.WriteLine(@"          [/Path <folder>] (defaults to %userprofile%\desktop)");

        //
        // install agent
        //
        writer.WriteLine("Install Agent");
        writer.WriteLine("   Installs OBDETIA Packaging Capture Agent");
        writer.WriteLine("   Usage: obdetia-installer Install Agent");
        writer.WriteLine(@"          /AgentUsername <user> /AgentPassword <pass>");
        writer.WriteLine(@"          [/Path <folder>] (defaults to %ProgramFiles%\Renvetor Labs\Flexapp Packaging Automation)");
        writer.WriteLine(@"          [/Temp <folder>] (defaults to %temp%)");
        writer.WriteLine(@"          [/ServiceUsername <domain\user> /ServicePassword <pass>]");
        writer.WriteLine(@"             (if username is blank, a user named obdetia_services will be created.  Use username 'local system' to install as local system.)");
        writer.WriteLine(@"          [/Port <port>] (defaults to 9074)");
        writer.WriteLine(@"          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
        writer.WriteLine(@"          [/CertificateFile <path\cert.pfx> [/CertPassword <pass>]]");
        writer.WriteLine(@"          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword ""<pass>"" (auto add agent to primary)");
        writer.WriteLine(@"          [/SkipOptimizations] (skip os optimizations)");
        writer.WriteLine(@"          [/SkipRuntimes] (skip installing runtimes)");
        writer.WriteLine(@"          [/Fa1LicenseFile <path\FlexApp_One.lic>] (copies fa1 license file into bundler subfolder)");
        writer.WriteLine(@"          /AcceptEula");

        //
        // install primary
        //
        writer.WriteLine("Install Primary");
        writer.WriteLine("   Installs OBDETIA Primary Packaging Manager");
        writer.WriteLine("   Usage: obdetia-installer Install Primary");
        writer.WriteLine(@"          /PrimaryUsername <user> /PrimaryPassword <pass>");
        writer.WriteLine(@"          [/Path <folder>] (defaults to %ProgramFiles%\Renvetor Labs\Flexapp Packaging Automation)");
        writer.WriteLine(@"          [/Temp <folder>] (defaults to %temp%)");
        writer.WriteLine(@"          [/ServiceUsername <domain\user> /ServicePassword <pass>]");
        writer.WriteLine(@"          [/Port <port> (default to 9075)]");
        writer.WriteLine(@"          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
        writer.WriteLine(@"          [/CertificateFile <path\cert.pfx> [/CertPassword <pass>]]");
        writer.WriteLine(@"          /AcceptEula");

        //
        // install
        // 
        writer.WriteLine("Install");
        writer.WriteLine("   Installs OBDETIA Remote Packaging CLI  (Automatically uninstalls any OBDETIA services that may already exist!)");
        writer.WriteLine("   Usage: obdetia-installer Install");
        writer.WriteLine(@"          [/Path <folder>] (defaults to %ProgramFiles%\Renvetor Labs\Flexapp Packaging Automation)");
        writer.WriteLine(@"          [/Temp <folder>] (defaults to %temp%)");
        writer.WriteLine(@"          /AcceptEula");

        //
        // uninstall
        // 
        writer.WriteLine("Uninstall");
        writer.WriteLine("   Removes all services, files (does not uninstall .net core 5 runtime or clear the known agents list)");
        writer.WriteLine("   Usage: obdetia-installer Uninstall");
        writer.WriteLine(@"          [/Path <folder>] (defaults to path provided during install)");
        writer.WriteLine(@"          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword ""<pass>"" (auto remove agent from primary)");
    }

    /// <summary>
    /// Checks run in a fixed order: help first, then elevation, then the commands, so help works
    /// without admin rights. Every branch assigns all three out values and returns. A
    /// command/subcommand pair with no branch throws ArgumentException.
    /// </summary>
    private static void Parse(string[] args, out CommandArgs commandArgs, out object? functionArgs, out Func<int>? function)
    {
        //
        // parse command args
        //
        commandArgs = garretec.arg_parser.Args.Parse<CommandArgs>(args, true);
        // Lambdas cannot capture out parameters, so the closures below use this local copy.
        var cmdArgs = commandArgs;

        //
        // help
        //
        if (commandArgs.Command == Command.Help)
        {
            functionArgs = commandArgs;
            function = () =>
            {
                // print to console
                PrintHelp(Log.ConsoleWriter);

                // also print to file in temp dir and launch file so that the status outputs wont delete it, if running within exe/sfx
                if (IsRunningFromSfx())
                {
                    // for installshield package - extracted SFX does not allow writing to the files it extracts - putting in temp dir can work
                    var helpFile = Path.Combine(Path.GetTempPath(), "obdetia-installer-help.txt");
                    // The file is written and closed before it is opened, so the viewer sees the
                    // full text. An existing file of that name is overwritten.
                    using (var writer = new StreamWriter(helpFile))
                    {
                        PrintHelp(writer);
                    }

                    // UseShellExecute opens the text file with its associated program instead of
                    // trying to run it as an executable.
                    var psi = new ProcessStartInfo(helpFile) { UseShellExecute = true };
                    Process.Start(psi);
                }

                return 0;
            };

            return;
        }

        //
        // must be admin
        //
        if (!Identity.IsAdministrator())
        {
            // Without elevation, Parse returns a function that logs the error and returns -1
            // rather than throwing.
            functionArgs = commandArgs;
            function = () =>
            {
                Log.Error("this program must be run with administrator privileges");
                return -1;
            };

            return;
        }

        //
        // extract
        //
        if (commandArgs.SubCommand is null &&
            commandArgs.Command == Command.Extract)
        {
            // Plain commands like this one require no subcommand. "Install Agent" and "Install
            // Primary" are told apart only by SubCommand.
            var funcArgs = garretec.arg_parser.Args.Parse<ExtractArgs>(args, true);

            functionArgs = funcArgs;

            function = () =>
            {
                return Extract(funcArgs);
            };

            return;
        }

        //
        // install
        //
        if (commandArgs.SubCommand is null && 
            commandArgs.Command == Command.Install)
        {
            // The whole argument array is parsed again, this time into the options class of this
            // one command.
            var funcArgs = garretec.arg_parser.Args.Parse<InstallArgs>(args, true);

            functionArgs = funcArgs;

            function = () =>
            {
                return Install(funcArgs, cmdArgs);
            };

            return;
        }

        //
        // install primary
        //
        if (commandArgs.SubCommand == Subcommand.Primary &&
            commandArgs.Command == Command.Install)
        {
            var funcArgs = garretec.arg_parser.Args.Parse<InstallPrimaryArgs>(args, true);

            functionArgs = funcArgs;

            function = () =>
            {
                return InstallPrimary(funcArgs, cmdArgs);
            };

            return;
        }

        //
        // install Agent
        //
        if (commandArgs.SubCommand == Subcommand.Agent &&
            commandArgs.Command == Command.Install)
        {
            var funcArgs = garretec.arg_parser.Args.Parse<InstallAgentArgs>(args, true);

            functionArgs = funcArgs;

            function = () =>
            {
                return InstallAgent(funcArgs, cmdArgs);
            };

            return;
        }

        //
        // Uninstall
        //
        if (commandArgs.SubCommand is null &&
            commandArgs.Command == Command.Uninstall)
        {
            var funcArgs = garretec.arg_parser.Args.Parse<UninstallArgs>(args, true);

            functionArgs = funcArgs;

            function = () =>
            {
                return Uninstall(funcArgs, cmdArgs);
            };

            return;

        }

        //
        // EULA
        //
        if (commandArgs.SubCommand is null &&
            commandArgs.Command == Command.Eula)
        {
            var funcArgs = garretec.arg_parser.Args.Parse<EulaArgs>(args, true);

            functionArgs = funcArgs;

            function = () =>
            {
                return Eula(funcArgs);
            };

            return;
        }

        //
        // unknown command
        //
        throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
    }

    /// <summary>
    /// Returns 0 unless Installer.Extract throws.
    /// </summary>
    private static int Extract(ExtractArgs arguments)
    {
        Installer.Extract(arguments.Path);
        return 0;
    }

    /// <summary>
    /// Passes no subName, so the display name is AppName alone. A true result, meaning a reboot
    /// warning or a refused EULA, becomes exit code 1.
    /// </summary>
    private static int Install(InstallArgs arguments, CommandArgs commandArgs)
    {
        return Installer.Install(null, arguments.Path, arguments.Temp,
            arguments.AcceptEula,
            commandArgs.LogLevel, commandArgs.LogPath) ? 1 : 0;
    }

    /// <summary>
    /// The exit code is the one Installer.InstallPrimary returns: 0 on success, 1 if the EULA was
    /// not accepted.
    /// </summary>
    private static int InstallPrimary(InstallPrimaryArgs arguments, CommandArgs commandArgs)
    {
        return Installer.InstallPrimary(
            arguments.Path, arguments.Temp, arguments.Port,
            serviceUsername: arguments.ServiceUsername,
            servicePassword: arguments.ServicePassword,
            serviceLogLevel: arguments.ServiceLogLevel,
            serviceLogPath: arguments.ServiceLogPath,
            primaryUsername: arguments.PrimaryUsername,
            primaryPassword: arguments.PrimaryPassword,
            noAuth: arguments.NoAuth, 
            certificateFile: arguments.CertificateFile,
            certificatePassword: arguments.CertificatePassword,
            acceptEula: arguments.AcceptEula,
            commandArgs.LogLevel, commandArgs.LogPath);
    }

    /// <summary>
    /// The installer's log level and path come from the common CommandArgs. ServiceLogLevel and
    /// ServiceLogPath are passed on separately for the service.
    /// </summary>
    private static int InstallAgent(InstallAgentArgs arguments, CommandArgs commandArgs)
    {
        return Installer.InstallAgent(
             arguments.Path, arguments.Temp, arguments.Port,
             serviceUsername: arguments.ServiceUsername,
             servicePassword: arguments.ServicePassword,
             serviceLogLevel: arguments.ServiceLogLevel,
             serviceLogPath: arguments.ServiceLogPath,
             agentUsername: arguments.AgentUsername, 
             agentPassword: arguments.AgentPassword,
             noAuth: arguments.NoAuth,
             certificateFile: arguments.CertificateFile,
             certificatePassword: arguments.CertificatePassword,
             primaryAddress: arguments.PrimaryAddress,
             primaryUsername: arguments.PrimaryUsername,
             primaryPassword: arguments.PrimaryPassword,
             skipOptimizations: arguments.SkipOptimizations,
             skipRuntimes: arguments.SkipRuntimes,
             fa1LicenseFile: arguments.Fa1LicenseFile,
             acceptEula: arguments.AcceptEula,
             commandArgs.LogLevel, commandArgs.LogPath);
    }

    /// <summary>
    /// Always runs with cleanup enabled, unlike the uninstall passes made during an install.
    /// </summary>
    private static int Uninstall(UninstallArgs arguments, CommandArgs commandArgs)
    {
        // ignore return value/warning, uninstall logs its own reboot warning
        Installer.Uninstall(arguments.Path, commandArgs.LogLevel, commandArgs.LogPath, true, arguments.PrimaryAddress,
            arguments.PrimaryUsername, arguments.PrimaryPassword);
        return 0;
    }

    private static int Eula(EulaArgs arguments)
    {
        // The class is fully qualified because this method's own name, Eula, hides the Eula class.
        obdetia_installer.Eula.Extract(arguments.Path);
        return 0;
    }

    //
    // detect when wrapped with installshield setup.exe (SFX), so that can auto-open help file at end
    //
    private static bool IsRunningFromSfx()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var tempDir = Path.GetTempPath();

        return baseDir.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase);
    }
}

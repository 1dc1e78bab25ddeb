/*
 * Runs an integration test that creates a package, leaving argument parsing, logging setup and
 * command dispatch to a shared console-app Main. RunCommand stores the parsed arguments in a
 * static field. It requires administrator rights for every command except Help, then either prints
 * usage or calls IntegrationTest.Run. Whether Main returns or throws, its finally block copies the
 * log file into the test folder. It uses the stored arguments, or the default root folder if none
 * were stored. PuMockService and Installer wrap starting and stopping a mock process and running
 * the sample installer through Util.
 */
using garretec.log;
using garretec.system.console_app;
using garretec.system.security.principal;
using System;
using System.IO;

namespace obdetia_integration_test
{
    enum Command
    {
        Help,
        CreatePackage
    }

    static class PuMockService
    {
        const string Exe                        = "pu-mock.exe";

        /// <summary>
        /// Stop acts on whatever process the most recent Start stored here.
        /// </summary>
        static System.Diagnostics.Process _process = null;

        /// <summary>
        /// A null logLevel interpolates as an empty string, so the argument becomes "/loglevel "
        /// with no value.
        /// </summary>
        public static void Start(LogLevel? logLevel, string logPath)           => _process = Util.RunAsync(Exe, $"/loglevel {logLevel} /logpath \"{logPath}\"");

        public static void Stop()                                              => Util.TryKill(_process);
    }

    static class Installer
    {
        public const string Exe                 = "sample-installer.exe";

        /// <summary>
        /// Example: InstallArgs(3, true) yields "install /WaitMs 15000 /ExitCode 3 /DoNothing", and
        /// with false the trailing flag is omitted.
        /// </summary>
        public static string InstallArgs(int installerExitCode, bool installerDoNothing) => $"install /WaitMs 15000 /ExitCode {installerExitCode}{(installerDoNothing ? " /DoNothing" : "")}";

        public static void Uninstall()
        {
            try
            {
                Util.RunSync(Exe, "uninstall");
            }
            catch (Exception e)
            {
                // Uninstall failures are logged and swallowed, so the caller carries on.
                Log.Warn($"uninstaller error {e.GetType().Name} {e.Message} {e.StackTrace}");
            }
        }
    }
    
    class Program
    {
        static Arguments _arguments = null;

        public static int Main(string[] args)
        {
            try
            {
                // Help is selected either by the Help command or by a Help flag set to true. The
                // other lambdas hand the shared Main the log level, the log path and the command
                // name.
                return garretec.system.console_app.Program.Main<Arguments, Program>(args, a => a.Command == Command.Help || a.Help == true, a => a.LogLevel, a => a.LogPath, a => a.Command?.ToString(), PrintHelp, RunCommand);
            }
            finally
            {
                if ( File.Exists(Log.LogName) )
                {
                    // _arguments is still null if RunCommand never ran, so the default root folder
                    // is used instead.
                    var localTestFolder = Environment.ExpandEnvironmentVariables(_arguments?.TestFolder ?? IntegrationTest.RootTestFolder);

                    var logName = Log.LogName ?? "";

                    // File.Copy does not overwrite, so it throws if a log with the same name is
                    // already in the test folder. The folder is made again, since Cleanup deletes
                    // it unless /NoTestCleanup is given.
                    Directory.CreateDirectory(localTestFolder);
                    File.Copy(logName, Path.Combine(localTestFolder, Path.GetFileName(logName)));
                }
            }
        }

        public static void PrintHelp(TextWriter writer)
        {
            writer.WriteLine("Usage    : obdetia-integration-test [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
            writer.WriteLine("Descr    : a tool to smoke test the obdetia solution");
            writer.WriteLine("Note     : this program must be run with administrator privileges");
            writer.WriteLine("Commands :");
            writer.WriteLine("Help");
            writer.WriteLine("   Display help");
            writer.WriteLine("   Usage: fp-integration-test Help");
            writer.WriteLine("CreatePackage");
            writer.WriteLine("   Test creating a vhd package");
            writer.WriteLine("   Usage: fp-integration-test CreatePackage");
            writer.WriteLine("          [/TestFolder <folder>]");
            writer.WriteLine("          [/NoTestCleanup]");
        }

        public static int RunCommand(Arguments arguments)
        {
            // store arguments in static for use when copying the log file in Program::Main()
            _arguments = arguments;

            // help just performs a usage display and always succeeds 
            if ( arguments.Command != Command.Help )
            {
                // Every command other than Help stops here with -1 if the process lacks
                // administrator rights.
                if ( !Identity.IsAdministrator() )
                {
                    Log.Error("this program must be run with administrator privileges");

                    return -1;
                }
            }

            Int64 retValue = 0;

            switch (arguments.Command)
            {
                case Command.Help:
                    
                    PrintHelp(Log.ConsoleWriter);

                    break;

                case Command.CreatePackage:

                    IntegrationTest.Run(arguments.TestFolder, arguments.NoTestCleanup);

                    break;

                default:

                    // Reached only for a Command value outside the two declared members.
                    throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
            }

            // Returns 0 whenever the chosen command completes without throwing, so test failures
            // surface as exceptions rather than as a return code.
            return (int) retValue;
        }
    }
}

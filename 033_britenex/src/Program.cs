/*
 * Runs a command-line tool that builds disk-image application packages, either creating a new
 * package or extending an existing one, and can also save its arguments to a file or run a
 * built-in self-test. Main hands the raw arguments, a parser and several callbacks to a generic
 * console-app runner, which calls back into PrintHelp or RunCommand. RunCommand checks for
 * administrator rights, gives the log a per-package prefix, then dispatches on the parsed command.
 * Test.Run drives the same Main entry point in-process three times and checks the files that the
 * package run leaves behind.
 */
using obdetia_model;
using garretec.cloud.io;
using garretec.system.console_app;
using garretec.system.io;
using garretec.system.security.principal;
using garretec.system.validation;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using garretec.system.security.cryptography;
using garretec.log;
using pu_client;
using garretec.system.reflection;

namespace britenex
{
    class Program
    {
        public const int TimeoutErrorCode = -202983453;
        /// <summary>
        /// Passes each decision to the shared runner as a small lambda over the parsed Arguments,
        /// so this class only says how to read the help flag, log settings and command name, and
        /// what to run.
        /// </summary>
        public static int Main(string[] args)
        {
            return garretec.system.console_app.Program.Main<Arguments, Program>(
                args: args,
                getHelp: (a) =>
                {
                    // Help is chosen either by the Help command or by the help flag; comparing to
                    // true treats a missing (null) flag as false.
                    return a.Command == Command.Help || a.Help == true;
                },
                getLogLevel: (a) =>
                {
                    return a.LogLevel;
                },
                getLogPath: (a) =>
                {
                    return a.LogPath;
                },
                getCommand: (a) =>
                {
                    // The null-conditional operator yields null when no command was parsed, rather
                    // than throwing.
                    return a.Command?.ToString();
                },
                printHelp: PrintHelp,
                runCommand: RunCommand,
                parse: Arguments.Parse);
        }
        /// <summary>
        /// Writes only fixed usage text plus the assembly's name and version; the same text serves
        /// both the help command and the help flag.
        /// </summary>
        public static void PrintHelp(TextWriter writer)
        {
            writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
            writer.WriteLine($"Usage    : obdetia-packager [command] [arguments]");
            writer.WriteLine($"           [/LogPath <path>] (default %temp%\\obdetia)");
            writer.WriteLine($"           [/LogLevel <level>] (default Debug)");
            writer.WriteLine($"Descr    : a tool to create flexapp vhd packages, it will create the vhd, begin capture");
            writer.WriteLine($"           launch an installer, end capture, and publish the package to profileunity");
            writer.WriteLine($"Note     : /InstallerArgs (if any) must be quoted, be the last parameter, and inner quotes must be escaped with \\");
            writer.WriteLine($"           for example: /InstallerArgs \"/install /switch /path \\\"quotedpath\\\"\"");
            writer.WriteLine($"Note     : if /Installer points to a .msi, then /InstallerArgs will automatically be set to /i \"<installer.msi>\" /qn and /Installer will implicitly become msiexe.exe");
            writer.WriteLine($"           you can still use /InstallerArgs to provide additional args in this scenario");
            writer.WriteLine($"Note     : if multiple paths are provided to network shares, multiple credentials are provided, and they are to the same server then either only use one set of credentials, or make the second reference to the server be via ip. Otherwise the tool will fail with the message:'Multiple connections to a server or shared resource by the same user, using more than one user name, are not allowed. Disconnect all previous connections to the server or shared resource and try again.'");
            writer.WriteLine($"Note     : this program must be run with administrator privileges");
            writer.WriteLine($"Commands :");
            writer.WriteLine($"Help");
            writer.WriteLine($"   Display help");
            writer.WriteLine($"   Usage: obdetia-packager Help");
            writer.WriteLine($"Package");
            writer.WriteLine($"   Create a vhd based flexapp package, returns installer exit code");
            writer.WriteLine($"   Usage: obdetia-packager Package");
            writer.WriteLine($"          /Name <name>");
            writer.WriteLine($"          [/Type <vhdx>]");
            writer.WriteLine($"          /Path <path> [/PathUsername <domain\\user> /PathPassword \"<pass>\"]");
            writer.WriteLine($"          /Path <s3://bucket/folder> [/PathUsername <access key> /PathPassword <secret key>]");
            writer.WriteLine($"          /Path <az://bucket/folder> [/PathUsername <account name> /PathPassword <account key>]");
            writer.WriteLine($"          /Path <gs://bucket/folder> [/PathPassword <path\\credential.json>]");
            writer.WriteLine($"             (Specifies the folder where the packages will be created)");
            writer.WriteLine($"             (Specifying a path ending in .vhdx will perform an extend of an existing package)");
            writer.WriteLine($"             (Specifying a path username of IAM will allow use of amazone s3 IAM credentials, config)");
            writer.WriteLine($"          [/CustomStorageUrl <url> (custom s3 service url or azure endpoint suffix)]");
            writer.WriteLine($"          [/AzureMaximumConcurrency <int> (azure download tuning.  default 64)]");
            writer.WriteLine($"          [/AzureInitialTransferSizeMb <int> (azure download tuning.  default 1)]");
            writer.WriteLine($"          [/AzureMaximumTransferSizeMb <int> (azure download tuning.  default 1)]");
            writer.WriteLine($"          [/SizeGb <GBs>] (defaults to 20GB)");
            writer.WriteLine($"          [/Fixed] (Creates a fixed vhdx instead of the default expandable)");
            writer.WriteLine($"          [/Test] (Leaves some .bmp files behind to make it easier to see what shortcuts were captured)");
            writer.WriteLine($"          [/PuAddress <https://pu.server:8000>] [/PuUsername <domain\\user> /PuPassword \"<pass>\"] (Registers new packages in inventory)");
            writer.WriteLine($"          /Installer <path\\installer.exe> [/InstallerUsername <domain\\user> /InstallerPassword \"<pass>\"]");
            writer.WriteLine($"          [/InstallerArgs <args>]");
            writer.WriteLine($"          [/InstallerExitCode <int>] (Expected installer exit code, else error.  default 0)");
            writer.WriteLine($"          [/InstallerTimeoutMs <ms>] (How long to wait for the installer to finish, else error.  default 1hr)");
            writer.WriteLine($"          [/WaitAfterInstallerExitsMs <ms>] (Wait after installer exits before completing capture. default 0)");
            writer.WriteLine($"          [/DontCopyInstallerLocal] (Won't copy the installer locally before running the installer.  default false)");
            writer.WriteLine($"          [/CopyInstallerFolderLocal] (if true will copy the entire folder the installer is in locally.  default false.  if true /DontCopyInstallerLocal will be ignored)");
            writer.WriteLine($"          [/InstallerFolder <path>] (copy this folder instead of folder installer is in.  if specified, /DontCopyInstallerLocal will be ignored)");
            writer.WriteLine($"          [/NoHCCapture] (Don't use high compatibility capture mode.  default false)");
            writer.WriteLine($"          [/NoSystemRestore] (Do not perform a System Restore rollback at the end of the capture/extend)");
            writer.WriteLine($"          [/AltRestoreCmd <path\\file>] (Instead of using System Restore, use a cmd to rollback, implies /NoSystemRestore)");
            writer.WriteLine($"          [/AltRestoreCmdArgs <args>]");
            writer.WriteLine($"          [/Installer2 <path\\installer.exe> [/InstallerArgs2 <args>] [/InstallerExitCode2 <int>]]");
            writer.WriteLine($"          ...");
            writer.WriteLine($"          [/Installer10 <path\\installer.exe> [/InstallerArgs10 <args>] [/InstallerExitCode10 <int>]]");
            writer.WriteLine($"          [/PreActivationScript <path\\file>] [/PostActivationScript <path\\file>]");
            writer.WriteLine($"          [/PreDeactivationScript <path\\file>] [/PostDeactivationScript <path\\file>]");
            writer.WriteLine($"          [/NoCallToHome] (Don't send installer and installer args data to Renvetor)");
            writer.WriteLine($"          [/ReceiverAddress <https://host:port>] (where to send it.  default the public receiver)");
            writer.WriteLine($"          [/PackageVersion <major.minor.build.revision>] (User specified version to help track package changes)");
            writer.WriteLine($"          [/DontCreateFlexAppOne] (Don't automatically create a flexappone (of type v1 or v2)");
            writer.WriteLine($"          [/DontCreateFlexAppOneV1] (Don't automatically create a flexappone v1 (classic) package too)");
            writer.WriteLine($"          [/DontCreateFlexAppOneV2] (Don't automatically create a flexappone v2 (new) package too)");
            writer.WriteLine($"          [/FlexAppOneCliOverride <args>] (Custom flexappone bundler.exe command line args)");
            writer.WriteLine($"          [/RunNGen] (Automatically run ngen at the end of capture)");
            writer.WriteLine($"          [/NGenForce] (if running ngen, include the force flag)");
            writer.WriteLine($"          [/DontCaptureUserProfileData] (Don't capture user profile data)");
            writer.WriteLine($"          [/DontCaptureUserRegistry] (Don't capture user registry data)");
            writer.WriteLine($"          [/DontCapture] (Don't capture at all, just install)");
            writer.WriteLine($"          [/PackagesXml] (write a copy of package info into the specified packages.xml, primarily used by fpc in a 'offline' mode)");
            writer.WriteLine($"          [/PuConfiguration <configname>] (Replaces existing package in specified configuration with created package. /PackageVersion and /PuFilter must match existing package)");
            writer.WriteLine($"          [/PuFilter <filtername>] (add created package to flexapp rule with specified filter.  requires /PuConfiguration)");
            writer.WriteLine($"          [/PuDescription <descr>] (description to use when adding flexapp rule.  requires /PuConfiguration)");
            writer.WriteLine($"ArgFile");
            writer.WriteLine($"   Create an args.json file that contains arguments for this binary");
            writer.WriteLine($"   Use a args.json file to avoid have to include the same parameters over and over in a command line");
            writer.WriteLine($"   Usage: obdetia-packager ArgFile");
            writer.WriteLine($"          /ArgFile <path\\obdetia-packager.args.json>");
            writer.WriteLine($"          [/CryptoKey <my-aes-secret-key>] (if provided will encrypt username and password fields)");
            writer.WriteLine($"          (any flag used by 'Package' command)");
            writer.WriteLine($"          ...");
            writer.WriteLine($"   then to USE the argfile, call the 'Package' command with /ArgFile, and any parameters missing");
            writer.WriteLine($"   from the argfile, or that you wish to override from the argfile");
            writer.WriteLine($"   Usage: obdetia-packager Package");
            writer.WriteLine($"          /ArgFile <path\\obdetia-packager.args.json>");
            writer.WriteLine($"          [/CryptoKey <my-aes-secret-key>] (if provided will encrypt username and password fields)");
            writer.WriteLine($"          /Name <name>");
            writer.WriteLine($"          /Installer <path\\installer.exe>");
            writer.WriteLine($"          ...");
        }
        /// <summary>
        /// Returns the process exit code: -1 when administrator rights are missing, otherwise the
        /// value from the packager for Package, and 0 for Help, Test and ArgFile, which leave the
        /// initial value unchanged.
        /// </summary>
        public static int RunCommand(Arguments arguments)
        {
            long exitCode = 0;
            // Help and ArgFile only print text or write a file, so they skip the administrator
            // check; every other command, Test included, needs elevation.
            if (arguments.Command != Command.Help &&
                arguments.Command != Command.ArgFile &&
                !Identity.IsAdministrator())
            {
                Log.Error($"this program must be run with administrator privileges");
                return -1;
            }

            // The package name is sanitized because it becomes part of a log prefix; with no name
            // the current log file and prefix stay as they are.
            if (!string.IsNullOrEmpty(arguments.Name))
            {
                Log.LogPrefix = PathUtil.SanitizeFilename(arguments.Name) + "-";
                Log.SwitchToNewLogFile();
            }

            // Filled in by Packager.Create through its out parameter and read only in the Package
            // branch.
            PackageXml packageXml;
            switch (arguments.Command)
            {
                case Command.Help:
                {
                    PrintHelp(Log.ConsoleWriter);
                    break;
                }
                case Command.Test:
                {
                    var testFolder = arguments.TestFolder;
                    var puAddress = arguments.PuAddress;
                    var puUsername = arguments.PuUsername;
                    var puPassword = arguments.PuPassword;
                    var noTestCleanup = arguments.NoTestCleanup;
                    // A missing NoTestCleanup flag is treated as false, so the test folder is
                    // removed unless cleanup is asked to be skipped.
                    Test.Run(testFolder, puAddress, puUsername, puPassword, noTestCleanup ?? false);
                    break;
                }
                case Command.Package:
                {
                    // A missing Type is mapped to None, which shares the VHD and FAS path, so
                    // packaging works without /Type.
                    switch (arguments.Type ?? PackageType.None)
                    {
                        case PackageType.None:
                        case PackageType.VHD:
                        case PackageType.FAS:
                        {
                            // The empty check comes first because the extension tests below would
                            // throw on a null Path.
                            if (string.IsNullOrEmpty(arguments.Path))
                            {
                                throw new Exception("Path cannot be empty");
                            }
                            // The extension decides between extend and create, ignoring case: a
                            // Path of "D:\pkgs\App.VHDX" ends in .vhdx and is extended, while a
                            // folder such as "D:\pkgs" gets a new package.
                            if (arguments.Path.EndsWith(".vhd",  StringComparison.InvariantCultureIgnoreCase) ||
                                arguments.Path.EndsWith(".vhdx", StringComparison.InvariantCultureIgnoreCase) ||
                                arguments.Path.EndsWith(".fa1",  StringComparison.InvariantCultureIgnoreCase))
                            {
                                //extend existing package
                                exitCode = Packager.Create(args: arguments, extend: true, out packageXml);
                            }
                            else
                            {
                                //create new package
                                exitCode = Packager.Create(args: arguments, extend: false, out packageXml);
                            }
                            // The package description is serialized once, then written to the
                            // debug log and to standard output so a caller can capture it from the
                            // console.
                            if (null != packageXml)
                            {
                                var xml = PackageXmlSerializer.SaveToString(packageXml);
                                Log.Debug(xml);
                                Console.WriteLine(xml);
                            }
                            break;
                        }
                        // MSIX and APPX are accepted as types but always end the run with
                        // NotImplementedException.
                        case PackageType.MSIX:
                        {
                            throw new NotImplementedException($"TODO QRS 2019.07.26 PackageLocal.Create");
                        }
                        case PackageType.APPX:
                        {
                            throw new NotImplementedException($"TODO QRS 2019.07.26 PackageFlexdisk.Create");
                        }
                        default:
                        {
                            // Reached only for a Type value not covered above.
                            throw new ArgumentException($"unexpected package type '{arguments.Type}'");
                        }
                    }
                    break;
                }
                case Command.ArgFile:
                {
                    // Arguments.Save writes the parsed arguments to the file named by /ArgFile;
                    // packaging does not happen here.
                    Arguments.Save(arguments: arguments);
                    break;
                }
                default:
                {
                    // Reached when no case above matches, including a Test command value being
                    // absent.
                    throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
                }
            }
            // The packager's long result is narrowed to int for the process exit code.
            return (int)exitCode;
        }
    }

    /// <summary>
    /// Runs an end-to-end check of the help, package and argfile commands, and reports success or
    /// failure with banners in the log.
    /// </summary>
    public static class Test
    {
        /// <summary>
        /// Empty arguments are replaced with local defaults. Each step asserts its result, and any
        /// failed assertion or exception skips the rest of the try block and goes to the finally
        /// block.
        /// </summary>
        public static void Run(string testFolder, string puAddress, string puUsername, string puPassword, bool noTestCleanup)
        {
            Log.MethodParams(testFolder, puAddress, puUsername, puPassword, noTestCleanup);
            if (string.IsNullOrEmpty(testFolder))
            {
                // On Windows the path keeps the %UserProfile% variable for the expansion below;
                // elsewhere it is built from the user profile folder, which expansion leaves
                // alone.
                testFolder = OperatingSystem.IsWindows() ? @"%UserProfile%\Desktop\obdetia-packager-test" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop", "obdetia-packager-test");
            }
            testFolder = Environment.ExpandEnvironmentVariables(testFolder);

            if (string.IsNullOrEmpty(puAddress))
            {
                puAddress = @"http://localhost:9073";
            }

            if (string.IsNullOrEmpty(puUsername))
            {
                puUsername = @"test";
            }

            if (string.IsNullOrEmpty(puPassword))
            {
                puPassword = @"correct";
            }

            var packageName = @"test1";
            var installerFile = @"sample-installer.exe";
            var installerArgs = @"install";
            var uninstallerArgs = @"uninstall";
            // These are the files the package step must leave in the test folder, all named after
            // the package, for example "test1.vhd" and "test1.package.xml".
            var vhdFile = Path.Combine(testFolder, $@"{packageName}.vhd");
            var xmlFile = Path.Combine(testFolder, $@"{packageName}.package.xml");
            var icoFile = Path.Combine(testFolder, $@"{packageName}.package.ico");
            var argFile = Path.Combine(testFolder, $@"obdetia-packager.args.json");
            // Starts true and is cleared only as the last step of the try block, so the finally
            // block sees true only when an exception or failed assertion cut the run short.
            var success = true;
            try
            {
                // The current log level and path are captured so each nested Main call logs to the
                // same place with the same verbosity.
                var logLevel = Log.LogLevel;
                var logPath = Log.LogPath;

                // Removing an old test folder first makes the later File.Exists checks prove files
                // from this run, not a previous one.
                if (Directory.Exists(testFolder))
                {
                    Directory.Delete(testFolder, true);
                }

                // Calls the real entry point in-process, so parsing, help handling and exit codes
                // are tested the same way as from the command line.
                var ret = Program.Main(
                    new string[]
                    {
                        "help",
                        "/loglevel", $"{logLevel}",
                        "/logpath", $"\"{logPath}\""
                    });
                AssertAreEqual(0, ret);
                // Runs a full package of the sample installer into the test folder and registers
                // it with the given server address and credentials.
                ret = Program.Main(
                    new string[]
                    {
                        "package",
                        "/name", $"\"{packageName}\"",
                        "/type", $"vhd",
                        "/path", $"\"{testFolder}\"",
                        "/installer", $"\"{installerFile}\"",
                        "/loglevel", $"{logLevel}",
                        "/logpath", $"\"{logPath}\"",
                        "/puaddress", $"\"{puAddress}\"",
                        "/puusername", $"\"{puUsername}\"",
                        "/pupassword", $"\"{puPassword}\"",
                        "/pupassword", $"\"{puPassword}\"",
                        "/test",
                        "/installer", $"\"{installerFile}\"",
                        "/installerArgs", $"\"{installerArgs}\""
                    });
                AssertAreEqual(0, ret);
                AssertIsTrue(File.Exists(vhdFile), $"vhdFile : {vhdFile}");
                AssertIsTrue(File.Exists(xmlFile), $"xmlFile : {xmlFile}");
                AssertIsTrue(File.Exists(icoFile), $"icoFile : {icoFile}");
                // Writes an argument file that uses the given crypto options and then checks that
                // it exists; it is not read back.
                ret = Program.Main(
                    new string[]
                    {
                        "argfile",
                        "/argfile", $"\"{argFile}\"",
                        "/crypto", $"\"Aes\"",
                        "/cryptokey", $"\"secret\"",
                        "/path", $"\"{testFolder}\"",
                        "/loglevel", $"{logLevel}",
                        "/logpath", $"\"{logPath}\""
                    });
                AssertAreEqual(0, ret);
                AssertIsTrue(File.Exists(argFile), $"argFile : {argFile}");
                // Runs the sample installer again with the uninstall argument so the install done
                // during capture does not stay on the machine.
                ProcessRun(file: installerFile, args: uninstallerArgs);
                if (!noTestCleanup)
                {
                    if (Directory.Exists(testFolder))
                    {
                        Directory.Delete(testFolder, true);
                    }
                }
                // Cleared only after every assertion and cleanup step has passed, which is what
                // stops the finally block from reporting errors.
                success = false;
                Log.Always($"-----------------------------------------------------------------------------------");
                Log.Always($"---------------------- TEST COMPLETED WITHOUT ERRORS ------------------------------");
                Log.Always($"-----------------------------------------------------------------------------------");
            }
            finally
            {
                // Failure path: the uninstaller and folder removal each run in their own try so
                // one failure cannot block the other, and errors are only logged; the original
                // exception still propagates after the banner.
                if (success)
                {
                    Log.Always($"cleaning up as best we can");
                    try
                    {
                        ProcessRun(file: installerFile, args: uninstallerArgs);
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"uninstaller error {e.GetType().Name} {e.Message} {e.StackTrace}");
                    }

                    try
                    {
                        // The folder is kept when noTestCleanup is set, so files can be inspected
                        // after a failure as well.
                        if (!noTestCleanup)
                        {
                            if (Directory.Exists(testFolder))
                            {
                                Directory.Delete(testFolder, true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"delete test folder error {e.GetType().Name} {e.Message} {e.StackTrace}");
                    }
                    Log.Always($"ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
                    Log.Always($"ERRORS ERRORS ERRORS --- TEST COMPLETED WITH ERRORS --- ERRORS ERRORS ERRORS ERRORS");
                    Log.Always($"ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
                }
            }
        }

        /// <summary>
        /// Throws instead of returning a result, so a mismatch ends Test.Run at once and goes to
        /// its failure cleanup.
        /// </summary>
        private static void AssertAreEqual(int expected, int actual)
        {
            if (expected != actual)
            {
                throw new Exception($"expected: {expected}, actual: {actual}");
            }
        }
        /// <summary>
        /// The message names the checked item, such as the expected file path, so a failed run
        /// shows which file was missing.
        /// </summary>
        private static void AssertIsTrue(bool condition, string msg)
        {
            if (!condition)
            {
                throw new Exception($"assertion is not true : {msg}");
            }
        }

        /// <summary>
        /// Starts the file directly without the shell and with no window, then blocks until it
        /// exits; the exit code is not read, so a failing uninstall is not reported here.
        /// </summary>
        private static void ProcessRun(string file, string args)
        {
            using (var process = new System.Diagnostics.Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    FileName = file,
                    Arguments = args
                }
            })
            {
                process.Start();
                process.WaitForExit();
            }
        }
    }
}

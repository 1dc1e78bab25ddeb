/*
 * Turns a command line into a single command-and-subcommand action, runs it and returns its
 * integer exit code. Main hands the raw arguments to a shared console-app runner, together with
 * selectors for help, log level and log path, and with Parse as the callback. Parse reads the
 * shared CommandArgs, picks the handler from the Command and SubCommand pair, parses the same
 * arguments again into that handler's argument type and returns a deferred closure. The agent,
 * status and wait handlers share one pattern: they optionally load a defaults JSON file, write it
 * back, and then resolve the primary address, username and password, with command-line values
 * taking precedence over the file. The packages-file and defaults handlers work through
 * PackagesFileDb and ArgumentsFileDb, and their list commands mask values before printing JSON to
 * the console and to the debug log.
 */
using garretec.arg_parser;
using garretec.log;
using garretec.system.console_app;
using garretec.system.reflection;
using garretec.system.security.cryptography;
using garretec.system.text.json;
using garretec.system.validation;
using System.Text.Json;
using primary_client.Internal;
using garretec.system.job_management;


namespace primary_client;


/// <summary>
/// Passed as the second type argument to the shared runner, next to CommandArgs. It holds the parse
/// callback and one static handler for each supported command pair.
/// </summary>
internal class Program
{
    /// <summary>
    /// The runner's result goes straight back to the process as its exit code. The help predicate
    /// is true for the Help command, or when the Help flag compares equal to true. Any other value
    /// of the flag, including an unset one if its type allows that, does not request help.
    /// </summary>
    public static int Main(string[] args)
    {
        // Each selector takes the parsed CommandArgs, so it can only be evaluated once the
        // arguments have been parsed. Parse is passed as a method group and is not called here.
        return garretec.system.console_app.Program.Main<CommandArgs,Program>(
            args,
            (a) => a.Command == Command.Help || (a.Help == true),
            (a) => a.LogLevel,
            (a) => a.LogPath,
            Program.Parse
        );
    }

    private static void Parse(string[] args, out CommandArgs commandArgs, out object functionArgs, out Func<int> function)
    {
        // Each pass reads only the switches its own type holds and lets the others through, since
        // the shared options and the command's own switches stand on one command line.
        commandArgs = Args.Parse<CommandArgs>(args, allowInvalidFlags: true);
        // Help is checked before any subcommand, so Help with any subcommand still prints help. No
        // separate argument type exists for it, so functionArgs is the shared object itself. The
        // closure writes the usage text to Log.ConsoleWriter and returns 0.
        if (commandArgs.Command == Command.Help)
        {
            functionArgs = commandArgs;
            function = () => { PrintHelp(Log.ConsoleWriter); return 0; };
        }
        else if (commandArgs.SubCommand == Subcommand.Agent && commandArgs.Command == Command.Add)
        {
            // The closure captures this exact funcArgs instance, the same one returned through
            // functionArgs. Any change made to that object before the closure runs is therefore
            // seen by the handler.
            var funcArgs = Args.Parse<AddAgentArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return AddAgent(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.Agent && commandArgs.Command == Command.Remove)
        {
            // Remove Agent needs only the agent address in addition to the primary connection
            // settings, so it has its own narrower argument type.
            var funcArgs = Args.Parse<RemoveAgentArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return RemoveAgent(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.Agent && commandArgs.Command == Command.List)
        {
            // List Agent reads only the primary connection and defaults settings.
            var funcArgs = Args.Parse<ListAgentArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return ListAgent(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.Agent && commandArgs.Command == Command.Clear)
        {
            // Clear Agent takes no agent-specific switches. The handler acts on every agent the
            // primary reports.
            var funcArgs = Args.Parse<ClearAgentArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return ClearAgent(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.PackagesFile && commandArgs.Command == Command.Create)
        {
            // Create PackagesFile and Add PackagesFile parse into the same type and call the same
            // handler. The two spellings behave identically.
            var funcArgs = Args.Parse<AddPackagesFileArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return AddPackagesFile(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.PackagesFile && commandArgs.Command == Command.Add)
        {
            // The Add form of the packages-file command. AddPackagesFile creates the file when it
            // does not yet exist, as the help text describes.
            var funcArgs = Args.Parse<AddPackagesFileArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return AddPackagesFile(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.PackagesFile && commandArgs.Command == Command.Remove)
        {
            // Remove PackagesFile removes one entry, selected by its name.
            var funcArgs = Args.Parse<RemovePackagesFileArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return RemovePackagesFile(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.PackagesFile && commandArgs.Command == Command.List)
        {
            // List PackagesFile prints the file's entries with their values masked.
            var funcArgs = Args.Parse<ListPackagesFileArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return ListPackagesFile(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.PackagesFile && commandArgs.Command == Command.Clear)
        {
            // Clear PackagesFile empties the file given by /PackagesFile.
            var funcArgs = Args.Parse<ClearPackagesFileArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return ClearPackagesFile(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.DefaultsJson && commandArgs.Command == Command.Create)
        {
            // Create DefaultsJson writes a defaults file from whatever switches were supplied.
            var funcArgs = Args.Parse<CreateDefaultsJsonArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return CreateDefaultsJson(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.DefaultsJson && commandArgs.Command == Command.List)
        {
            // List DefaultsJson prints the defaults file with its values masked.
            var funcArgs = Args.Parse<ListDefaultsJsonArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return ListDefaultsJson(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.Packages && commandArgs.Command == Command.Create)
        {
            // Create Packages is the only branch whose argument type carries the mail, retry and
            // job-filter settings passed on to PackageCreator.
            var funcArgs = Args.Parse<CreatePackagesArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return CreatePackages(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.Packages && commandArgs.Command == Command.Status)
        {
            // Status Packages may be run with or without /Id. The handler chooses between
            // reporting one job and reporting all jobs.
            var funcArgs = Args.Parse<StatusPackagesArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return StatusPackages(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.Packages && commandArgs.Command == Command.Wait)
        {
            // Wait Packages blocks inside PackageCreator.Wait until that call returns.
            var funcArgs = Args.Parse<WaitPackagesArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return WaitPackages(funcArgs); };
        }
        else if (commandArgs.SubCommand == Subcommand.Certificate && commandArgs.Command == Command.Create)
        {
            // Create Certificate is a local-only command. It never contacts the primary.
            var funcArgs = Args.Parse<CreateCertificateArgs>(args, allowInvalidFlags: true);
            functionArgs = funcArgs;
            function = () => { return CreateCertificate(funcArgs); };
        }
        else
        {
            // Reached by any pair not listed above, for example "Remove DefaultsJson" or "Status
            // Agent". The message names both parsed values.
            throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
        }
    }


    /// <summary>
    /// Writes fixed usage text to the given writer. Only the assembly name, the version and the
    /// JobStatus names are computed at run time. The text documents the precedence of values from
    /// lowest to highest: DefaultsJson, then the packages file, then the command line.
    /// </summary>
    public static void PrintHelp(TextWriter writer)
    {
        // The name and version come from the assembly that contains Program. The output therefore
        // follows the built assembly, not a literal string.
        writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
        writer.WriteLine("Usage    : primary-client [command] [subcommand] [arguments]");
        writer.WriteLine("           [/LogPath <path>] (default %temp%\\obdetia)");
        writer.WriteLine("           [/LogLevel <level>] (default Debug)");
        writer.WriteLine("Descr    : A tool to communicate with the Primary Packaging Manager service");
        writer.WriteLine("Note     : /InstallerArgs (if any) must be quoted, be the last parameter, and inner quotes must be escaped with \\");
        writer.WriteLine("           for example: /InstallerArgs \"/install /switch /path \\\"quotedpath\\\"\"");
        writer.WriteLine("Note     : if /Installer points to a .msi, then /InstallerArgs will automatically be set to /i \"<installer.msi>\" /qn and /Installer will implicitly become msiexe.exe");
        writer.WriteLine("           you can still use /InstallerArgs to provide additional args in this scenario");
        writer.WriteLine("Note     : If multiple paths are provided to network shares, multiple credentials are provided, and they are to the same server then either only use one set of credentials, or make the second reference to the server be via ip. Otherwise the tool will fail with the message:'Multiple connections to a server or shared resource by the same user, using more than one user name, are not allowed. Disconnect all previous connections to the server or shared resource and try again.'");
        writer.WriteLine("Note     : The /PrimaryAddress parameter is optional when this exe is used on the Primary Packaging Manager, as it will default to https://localhost:9075");
        writer.WriteLine("Note      : If a PackagesFile contains a parameter already set in DefaultsJSON, PackagesFile wins.  If parameter also included on CLI, CLI wins.");
        writer.WriteLine("Commands :");
        writer.WriteLine("Help");
        writer.WriteLine("   Display help");
        writer.WriteLine("   Usage: primary-client Help");
        writer.WriteLine("");
        writer.WriteLine("Add PackagesFile");
        writer.WriteLine("   Adds package information to a PackagesFile (or creates a new file if one doesn't exist)");
        writer.WriteLine("   A packages file is a list of packages to be captured");
        writer.WriteLine("   Running Add PackagesFile with only /PackagesFile will create an empty PackagesFile listing all the available parameters");
        writer.WriteLine("   Note that all fields are optional, except /PackagesFile");
        writer.WriteLine("   Do not use a trailing backslash with the /Path flag");
        writer.WriteLine("   Usage: primary-client Add PackagesFile");
        writer.WriteLine("          /PackagesFile <path\\packagesfile.json (or .csv)>");
        writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        writer.WriteLine("          /Name <name>");
        writer.WriteLine("          [/Type <vhdx> (default vhdx)]");
        writer.WriteLine("          /Path <path> [/PathUsername <domain\\user> /PathPassword \"<pass>\"]");
        writer.WriteLine("          /Path <s3://bucket/folder> [/PathUsername <access key> /PathPassword <secret key>]");
        writer.WriteLine("          /Path <az://bucket/folder> [/PathUsername <account name> /PathPassword <account key>]");
        writer.WriteLine("          /Path <gs://bucket/folder> [/PathPassword <path\\credential.json>]");
        writer.WriteLine("             (Specifies the folder where the packages will be created)");
        writer.WriteLine("             (Specifying a path ending in .vhdx will perform an extend of an existing package)");
        writer.WriteLine("             (Specifying a path username of IAM will allow use of amazone s3 IAM credentials, config)");
        writer.WriteLine("          [/CustomStorageUrl <url> (custom s3 service url or azure endpoint suffix)]");
        writer.WriteLine("          [/AzureMaximumConcurrency <int> (azure download tuning.  default 64)]");
        writer.WriteLine("          [/AzureInitialTransferSizeMb <int> (azure download tuning.  default 1)]");
        writer.WriteLine("          [/AzureMaximumTransferSizeMb <int> (azure download tuning.  default 1)]");
        writer.WriteLine("          [/SizeGb <GBs>] (defaults to 20GB)");
        writer.WriteLine("          [/Fixed] (Creates a fixed vhdx instead of the default expandable)");
        writer.WriteLine("          [/Test] (Leaves some .bmp files behind to make it easier to see what shortcuts were captured)");
        writer.WriteLine("          [/PuAddress <https://pu.server:8000>] [/PuUsername <domain\\user> /PuPassword \"<pass>\"] (Registers new packages in inventory)");
        writer.WriteLine("          /Installer <path\\installer.exe> [/InstallerUsername <domain\\user> /InstallerPassword \"<pass>\"]");
        writer.WriteLine("          [/InstallerArgs <args>]");
        writer.WriteLine("          [/InstallerExitCode <int>] (Expected installer exit code, else error.  default 0)");
        writer.WriteLine("          [/InstallerTimeoutMs <ms>] (How long to wait for the installer to finish, else error.  default 1hr)");
        writer.WriteLine("          [/WaitAfterInstallerExitsMs <ms>] (Wait after installer exits before completing capture. default 0)");
        writer.WriteLine("          [/DontCopyInstallerLocal] (Won't copy the installer locally before running the installer)");
        writer.WriteLine("          [/CopyInstallerFolderLocal] (if true will copy the entire folder the installer is in locally.  default false.  if true /DontCopyInstallerLocal will be ignored)");
        writer.WriteLine("          [/InstallerFolder <path>] (copy this folder instead of folder installer is in.  if specified, /DontCopyInstallerLocal will be ignored)");
        writer.WriteLine("          [/NoHCCapture] (Don't use high compatibility capture mode.  default false)");
        writer.WriteLine("          [/NoSystemRestore] (Do not perform a System Restore rollback at the end of the capture/extend)");
        writer.WriteLine("          [/AltRestoreCmd <path\\file>] (Instead of using System Restore, use a cmd to rollback, implies /NoSystemRestore)");
        writer.WriteLine("          [/AltRestoreCmdArgs <args>]");
        writer.WriteLine("          [/Installer2 <path\\installer.exe> [/InstallerArgs2 <args>] [/InstallerExitCode2 <int>]]");
        writer.WriteLine("          ...");
        writer.WriteLine("          [/Installer10 <path\\installer.exe> [/InstallerArgs10 <args>] [/InstallerExitCode10 <int>]]");
        writer.WriteLine("          [/PreActivationScript <path\\file>] [/PostActivationScript <path\\file>]");
        writer.WriteLine("          [/PreDeactivationScript <path\\file>] [/PostDeactivationScript <path\\file>]");
        writer.WriteLine("          [/NoCallToHome] (Don't send installer and installer args data to Renvetor)");
        writer.WriteLine("          [/PackageVersion <major.minor.build.revision>] (User specified version to help track package changes)");
        writer.WriteLine("          [/DontCreateFlexAppOne] (Don't automatically create a flexappone (of type v1 or v2)");
        writer.WriteLine("          [/DontCreateFlexAppOneV1] (Don't automatically create a flexappone v1 (classic) package too)");
        writer.WriteLine("          [/DontCreateFlexAppOneV2] (Don't automatically create a flexappone v2 (new) package too)");
        writer.WriteLine("          [/FlexAppOneCliOverride <args>] (Custom flexappone bundler.exe command line args)");
        writer.WriteLine("          [/RunNGen] (Automatically run ngen at the end of capture)");
        writer.WriteLine("          [/NGenForce] (if running ngen, include the force flag)");
        writer.WriteLine("          [/DontCaptureUserProfileData] (Don't capture user profile data)");
        writer.WriteLine("          [/DontCaptureUserRegistry] (Don't capture user registry data)");
        writer.WriteLine("          [/DontCapture] (Don't capture at all, just install)");
        writer.WriteLine("          [/PackagesXml] (write a copy of package info into the specified packages.xml, primarily used by fpc in a 'offline' mode)");
        writer.WriteLine("          [/PuConfiguration <configname>] (Replaces existing package in specified configuration with created package. /PackageVersion and /PuFilter must match existing package)");
        writer.WriteLine("          [/PuFilter <filtername>] (add created package to flexapp rule with specified filter.  requires /PuConfiguration)");
        writer.WriteLine("          [/PuDescription <descr>] (description to use when adding flexapp rule.  requires /PuConfiguration)");
        writer.WriteLine("List PackagesFile");
        writer.WriteLine("   Lists package information in a PackagesFile (or view the file by hand)");
        writer.WriteLine("   Usage: primary-client List PackagesFile");
        writer.WriteLine("          /PackagesFile <path\\packagesfile.json (or .csv)>");
        writer.WriteLine("Remove PackagesFile");
        writer.WriteLine("   Removes a PackageFile entry from an existing packages file (or edit the file by hand)");
        writer.WriteLine("   Usage: primary-client Remove PackagesFile");
        writer.WriteLine("          /PackagesFile <path\\packagesfile.json (or .csv)>");
        writer.WriteLine("          /Name <name>");
        writer.WriteLine("Clear PackagesFile");
        writer.WriteLine("   Removes all entries in a PackagesFile (or edit the file by hand)");
        writer.WriteLine("   Usage: primary-client Clear PackagesFile");
        writer.WriteLine("          /PackagesFile <path\\packagesfile.json> (or .csv)");
        writer.WriteLine("");
        writer.WriteLine("Create DefaultsJson");
        writer.WriteLine("   Create an DefaultsJson file that contains default values (using a DefaultsJson is optional)");
        writer.WriteLine("   Use a DefaultsJson file to avoid have to include the same parameters over and over in a command line or in a packagesfile.json (or .csv)");
        writer.WriteLine("   Usage: primary-client Create DefaultsJson");
        writer.WriteLine("          /DefaultsJson <path\\defaults.json>");
        writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        writer.WriteLine("          [/MailServer <smtp.something.com> /MailFrom <x@y.com> /MailTo <a@b.com>");
        writer.WriteLine("          [/MailPort <int>] [/MailSsl]");
        writer.WriteLine("          [/MailUsername <domain\\user> /MailPassword \"<pass>\"]]");
        writer.WriteLine("          [---any parameter used by 'Add PackagesFile' command is also supported here---]");
        writer.WriteLine("List DefaultsJson");
        writer.WriteLine("   Lists defaults json file information");
        writer.WriteLine("   Usage: primary-client List DefaultsJson");
        writer.WriteLine("          /DefaultsJson <path\\defaults.json>");
        writer.WriteLine("");
        writer.WriteLine("Create Packages");
        writer.WriteLine("   Creates packages based on a PackagesFile");
        writer.WriteLine("   Usage: primary-client Create Packages");
        writer.WriteLine("          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword \"<pass>\"");
        writer.WriteLine("          /PackagesFile <path\\packagesfile.json (or .csv)>");
        writer.WriteLine("          [/DefaultsJson <path\\defaults.json>]");
        writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        writer.WriteLine("          [/WaitForDone] (If specified, waits for job to finish and allows job logs to be copied locally)");
        writer.WriteLine("          [/MailServer <smtp.something.com> /MailFrom <x@y.com> /MailTo <a@b.com>");
        writer.WriteLine("          [/MailPort <int>] [/MailSsl]");
        writer.WriteLine("          [/MailUsername <domain\\user> /MailPassword \"<pass>\"]]");
        // Enum.GetNames returns every JobStatus member in declaration order, so the listed filter
        // values stay in step with the enum. The same expression appears in the Status and Wait
        // sections.
        writer.WriteLine($"          [/JobFilter <JobStatus>] ({string.Join(", ", Enum.GetNames(typeof(JobStatus)))}) (resticts job report to specified status)");
        // The default of "number of agents" for the retry count is described only here. This
        // handler passes CaptureRetryCount through unchanged.
        writer.WriteLine($"          [/CaptureRetryCount <int>] (defaults to number of agents, zero means no retries)");
        writer.WriteLine("          [---any parameter used by 'Add PackagesFile' command is also supported here and will override what is specified in /PackagesFile---]");
        writer.WriteLine("Status Packages");
        writer.WriteLine("   Retrieves the current status of a 'create packages' batch job");
        writer.WriteLine("   Usage: primary-client Status Packages");
        writer.WriteLine("          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword \"<pass>\"");
        writer.WriteLine("          [/Id <guid>]");
        writer.WriteLine("          [/DefaultsJson <path\\defaults.json>]");
        writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        writer.WriteLine($"          [/JobFilter <JobStatus>] ({string.Join(", ", Enum.GetNames(typeof(JobStatus)))}) (resticts job report to specified status)");
        writer.WriteLine("Wait Packages");
        writer.WriteLine("   Waits for a currently running create packages batch job to complete");
        writer.WriteLine("   Usage: primary-client Wait Packages");
        writer.WriteLine("          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword \"<pass>\"");
        writer.WriteLine("          /Id <guid>");
        writer.WriteLine("          [/DefaultsJson <path\\defaults.json>]");
        writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        writer.WriteLine($"          [/JobFilter <JobStatus>] ({string.Join(", ", Enum.GetNames(typeof(JobStatus)))}) (resticts job report to specified status)");
        writer.WriteLine("");
        writer.WriteLine("Add Agent");
        writer.WriteLine("   Adds a Packaging Capture Agent to the Primary Packaging Manager");
        writer.WriteLine("   Usage: primary-client Add Agent");
        writer.WriteLine("          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword \"<pass>\"");
        writer.WriteLine("          [/DefaultsJson <path\\defaults.json>]");
        writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        writer.WriteLine("          /AgentAddress <https://server:9074> /AgentUsername <user> /AgentPassword <pass>");
        writer.WriteLine("Remove Agent");
        writer.WriteLine("   Removes a Packaging Capture Agent from the Primary Packaging Manager");
        writer.WriteLine("   Usage: primary-client Remove Agent");
        writer.WriteLine("          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword \"<pass>\"");
        writer.WriteLine("          [/DefaultsJson <path\\defaults.json>]");
        writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        writer.WriteLine("          /AgentAddress <https://server:9074>");
        writer.WriteLine("List Agent");
        writer.WriteLine("   Lists Packaging Capture Agents known to the Primary Packaging Manager");
        writer.WriteLine("   Usage: primary-client List Agent");
        writer.WriteLine("          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword \"<pass>\"");
        writer.WriteLine("          [/DefaultsJson <path\\defaults.json>]");
        writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        writer.WriteLine("Clear Agent");
        writer.WriteLine("   Removes ALL Packaging Capture Agents from the Primary Packaging Manager");
        writer.WriteLine("   Usage: primary-client Clear Agent");
        writer.WriteLine("          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword \"<pass>\"");
        writer.WriteLine("          [/DefaultsJson <path\\defaults.json>]");
        writer.WriteLine("          [/CryptoKey \"<my-aes-secret-key>\"]");
        writer.WriteLine("");
        writer.WriteLine("Create Certificate");
        writer.WriteLine("   Creates a self-signed certificate (valid 10 years) in a .pfx file");
        writer.WriteLine("   Usage: primary-client Create Certificate");
        writer.WriteLine("          /CertificateFile <path\\whatever.pfx> [/CertificatePassword \"<pass>\"]");
        writer.WriteLine("");
    }


    /// <summary>
    /// Resolves the primary connection from the command line and the optional defaults file, then
    /// registers the agent described by the Agent switches. The agent username and password come
    /// only from the command line, never from the defaults file. The method returns 0 once
    /// PrimaryClient.AddAgent returns.
    /// </summary>
    public static int AddAgent(AddAgentArgs arguments)
    {

        ArgumentsFile? defaults = null;
        // A null or empty DefaultsJson skips the file completely. defaults then stays null, and
        // the null-conditional lookups below yield null, so only command-line values and the
        // built-in address remain.
        if (!String.IsNullOrEmpty(arguments.DefaultsJson))
        {
            // The file is validated before it is read. The switch name is passed so that any
            // message can refer to it.
            Validate.File(nameof(arguments.DefaultsJson), arguments.DefaultsJson);
            // When a file is loaded, it is written straight back with the same crypto settings.
            // ListDefaultsJson performs the same write-back and notes it as an upgrade of the file
            // format. The resulting defaults are then printed to the debug log only.
            defaults = ArgumentsFileDb.Get(arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey, false);
            if (defaults != null)
                ArgumentsFileDb.Create(defaults, arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey);
            Printer.Print(defaults, Log.DebugWriter, "ArgumentsFile");
        }

        var primaryAddress = arguments.PrimaryAddress ?? defaults?.PrimaryAddress ?? CommandArgs.DefaultPrimaryAddress;
        // The username and password have no built-in fallback. If neither the command line nor the
        // file provides them, null is passed to PrimaryClient.
        var primaryUsername = arguments.PrimaryUsername ?? defaults?.PrimaryUsername;
        var primaryPassword = arguments.PrimaryPassword ?? defaults?.PrimaryPassword;

        // A missing /AgentAddress becomes an empty string rather than null. The agent credentials
        // are passed exactly as parsed.
        PrimaryClient.AddAgent(primaryAddress, primaryUsername, primaryPassword, arguments.AgentAddress ?? "", arguments.AgentUsername, arguments.AgentPassword);
        return 0;

    }

    /// <summary>
    /// Uses the same defaults loading and connection resolution as AddAgent, then asks the primary
    /// to delete the agent at /AgentAddress. It returns 0 once the call returns.
    /// </summary>
    public static int RemoveAgent(RemoveAgentArgs arguments)
    {
        ArgumentsFile? defaults = null;
        if (!String.IsNullOrEmpty(arguments.DefaultsJson))
        {
            Validate.File(nameof(arguments.DefaultsJson), arguments.DefaultsJson);
            defaults = ArgumentsFileDb.Get(arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey, false);
            if (defaults != null)
                ArgumentsFileDb.Create(defaults, arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey);
            Printer.Print(defaults, Log.DebugWriter, "ArgumentsFile");
        }

        var primaryAddress = arguments.PrimaryAddress ?? defaults?.PrimaryAddress ?? CommandArgs.DefaultPrimaryAddress;
        var primaryUsername = arguments.PrimaryUsername ?? defaults?.PrimaryUsername;
        var primaryPassword = arguments.PrimaryPassword ?? defaults?.PrimaryPassword;

        // As in AddAgent, a missing agent address is sent as an empty string.
        PrimaryClient.DeleteAgent(primaryAddress, primaryUsername, primaryPassword, arguments.AgentAddress ?? "");
        return 0;

    }

    /// <summary>
    /// Resolves the connection the same way as the other agent commands. It then serializes the
    /// agent list returned by the primary to JSON and writes that JSON to both the debug log and
    /// standard output.
    /// </summary>
    public static int ListAgent(ListAgentArgs arguments)
    {
        ArgumentsFile? defaults = null;
        if (!String.IsNullOrEmpty(arguments.DefaultsJson))
        {
            Validate.File(nameof(arguments.DefaultsJson), arguments.DefaultsJson);
            defaults = ArgumentsFileDb.Get(arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey, false);
            if (defaults != null)
                ArgumentsFileDb.Create(defaults, arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey);
            Printer.Print(defaults, Log.DebugWriter, "ArgumentsFile");
        }

        var primaryAddress = arguments.PrimaryAddress ?? defaults?.PrimaryAddress ?? CommandArgs.DefaultPrimaryAddress;
        var primaryUsername = arguments.PrimaryUsername ?? defaults?.PrimaryUsername;
        var primaryPassword = arguments.PrimaryPassword ?? defaults?.PrimaryPassword;

        var agents = PrimaryClient.ListAgent(primaryAddress, primaryUsername, primaryPassword);
        var json = JsonSerializerUtil.SerializeToString(agents);
        Log.Debug(json);
        // Standard output carries only the JSON, so a caller can capture it directly.
        Console.WriteLine(json);
        return 0;

    }

    /// <summary>
    /// Resolves the connection the same way as the other agent commands and asks the primary to
    /// clear its agents. No agent address is involved.
    /// </summary>
    public static int ClearAgent(ClearAgentArgs arguments)
    {
        ArgumentsFile? defaults = null;
        if (!String.IsNullOrEmpty(arguments.DefaultsJson))
        {
            Validate.File(nameof(arguments.DefaultsJson), arguments.DefaultsJson);
            defaults = ArgumentsFileDb.Get(arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey, false);
            if (defaults != null)
                ArgumentsFileDb.Create(defaults, arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey);
            Printer.Print(defaults, Log.DebugWriter, "ArgumentsFile");
        }

        var primaryAddress = arguments.PrimaryAddress ?? defaults?.PrimaryAddress ?? CommandArgs.DefaultPrimaryAddress;
        var primaryUsername = arguments.PrimaryUsername ?? defaults?.PrimaryUsername;
        var primaryPassword = arguments.PrimaryPassword ?? defaults?.PrimaryPassword;

        PrimaryClient.ClearAgent(primaryAddress, primaryUsername, primaryPassword);
        return 0;

    }

    /// <summary>
    /// Only /PackagesFile is required. The file is not checked for existence, because adding to a
    /// file that does not exist creates it. Copier fills a fresh PackagesFileEntry from the parsed
    /// switches, and PackagesFileDb.Add stores it using the given crypto settings.
    /// </summary>
    public static int AddPackagesFile(AddPackagesFileArgs arguments)
    {
        Validate.IsNotNullOrEmpty(arguments.PackagesFile, nameof(arguments.PackagesFile));

        var entry = Copier.Copy<AddPackagesFileArgs, PackagesFileEntry>(arguments, new PackagesFileEntry());
        PackagesFileDb.Add(entry, arguments.PackagesFile, arguments.Crypto, arguments.CryptoKey);
        return 0;
    }

    /// <summary>
    /// Here the file must already exist, so it is checked with Validate.File as well as for being
    /// non-empty. The entry to remove is identified by /Name, which is passed as parsed.
    /// </summary>
    public static int RemovePackagesFile(RemovePackagesFileArgs arguments)
    {
        Validate.IsNotNullOrEmpty(arguments.PackagesFile, nameof(arguments.PackagesFile));
        Validate.File(nameof(arguments.PackagesFile), arguments.PackagesFile);
        PackagesFileDb.Remove(arguments.Name, arguments.PackagesFile, arguments.Crypto, arguments.CryptoKey);
        return 0;
    }

    /// <summary>
    /// Loads the entries and returns 0 with no output when Get yields null. Otherwise it saves the
    /// file back and then prints the entries as JSON.
    /// </summary>
    public static int ListPackagesFile(ListPackagesFileArgs arguments)
    {
        Validate.IsNotNullOrEmpty(arguments.PackagesFile, nameof(arguments.PackagesFile));
        Validate.File(nameof(arguments.PackagesFile), arguments.PackagesFile);

        var entries = PackagesFileDb.Get(arguments.PackagesFile, arguments.Crypto, arguments.CryptoKey, false);
        if (entries == null)
            return 0;

        // The save must happen before masking. Masker changes the entries in place, since its
        // result is not used and the same objects are serialized afterwards. Saving after masking
        // would write "xxx" into the file.
        PackagesFileDb.Save(arguments.PackagesFile, entries, arguments.Crypto, arguments.CryptoKey); // save to upgrade file if necessary

        foreach (var entry in entries)
        {
            // Each entry is masked with "xxx" before output. Only the printed copy is affected,
            // because the file was already saved.
            Masker.Mask(entry, "xxx");
        }

        var json = JsonSerializerUtil.SerializeToString(entries);
        Log.Debug(json);
        Console.WriteLine(json);
        return 0;
    }

    /// <summary>
    /// Requires an existing file. Only the path is passed on, with no crypto settings, so clearing
    /// does not depend on /CryptoKey.
    /// </summary>
    public static int ClearPackagesFile(ClearPackagesFileArgs arguments)
    {
        Validate.IsNotNullOrEmpty(arguments.PackagesFile, nameof(arguments.PackagesFile));
        Validate.File(nameof(arguments.PackagesFile), arguments.PackagesFile);
        PackagesFileDb.Clear(arguments.PackagesFile);
        return 0;
    }

    /// <summary>
    /// Builds an ArgumentsFile from the parsed switches and writes it out. When /ArgFile is given
    /// it takes precedence over /DefaultsJson as the target path. No existence check is made,
    /// because the file is being created.
    /// </summary>
    public static int CreateDefaultsJson(CreateDefaultsJsonArgs arguments)
    {
        ArgumentsFileDb.Create(
            Copier.Copy<CreateDefaultsJsonArgs, ArgumentsFile>(arguments, new ArgumentsFile()),
            arguments.ArgFile ?? arguments.DefaultsJson,
            arguments.Crypto,
            arguments.CryptoKey);
        return 0;
    }

    /// <summary>
    /// Validates both /ArgFile and /DefaultsJson, then reads whichever is set, preferring ArgFile.
    /// A null result ends the command with 0 and no output.
    /// </summary>
    public static int ListDefaultsJson(ListDefaultsJsonArgs arguments)
    {
        Validate.File(nameof(arguments.ArgFile), arguments.ArgFile);
        Validate.File(nameof(arguments.DefaultsJson), arguments.DefaultsJson);

        var entry = ArgumentsFileDb.Get(arguments.ArgFile ?? arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey, false);
        if (entry == null)
            return 0;

        // The write-back comes before Masker for the same reason as in ListPackagesFile. The
        // in-place mask would otherwise be saved into the defaults file.
        ArgumentsFileDb.Create(entry, arguments.ArgFile ?? arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey); // save to upgrade file if necessary

        // Only the printed JSON carries the masked values.
        Masker.Mask(entry, "xxx");

        var json = JsonSerializerUtil.SerializeToString(entry);
        Log.Debug(json);
        Console.WriteLine(json);
        return 0;
    }


    /// <summary>
    /// Validates the three file switches, then hands both the whole argument object and its
    /// individual fields to PackageCreator. The defaults path is passed as ArgFile when it is set,
    /// and DefaultsJson otherwise. The primary address, username and password are passed as parsed,
    /// with no fallback applied here.
    /// </summary>
    public static int CreatePackages(CreatePackagesArgs arguments)
    {
        Validate.File(nameof(arguments.ArgFile), arguments.ArgFile);
        Validate.File(nameof(arguments.DefaultsJson), arguments.DefaultsJson);
        Validate.File(nameof(arguments.PackagesFile), arguments.PackagesFile);

        var batchJob = PackageCreator.CreatePackages(
            arguments,
            arguments.PrimaryAddress,
            arguments.PrimaryUsername,
            arguments.PrimaryPassword,
            arguments.PackagesFile,
            arguments.ArgFile ?? arguments.DefaultsJson,
            arguments.Crypto,
            arguments.CryptoKey,
            arguments.WaitForDone,
            arguments.MailServer,
            arguments.MailPort,
            arguments.MailSsl,
            arguments.MailUsername,
            arguments.MailPassword,
            arguments.MailTo,
            arguments.MailFrom,
            arguments.PackageVersion,
            arguments.JobFilter,
            arguments.CaptureRetryCount);
        // The exit codes are: -1 when no batch job comes back, -3 for a Failed status, -4 for a
        // Cancel status, and 0 for any other status.
        if (batchJob == null)
            return -1;

        // If the job has no Id, the null-conditional yields null and Console.WriteLine prints an
        // empty line.
        Log.Debug(batchJob.Id?.ToString());
        Console.WriteLine(batchJob.Id?.ToString());

        // The status is checked only after the Id has been printed. A failed or cancelled job
        // still reports its Id to the caller.
        if (batchJob.JobStatus == JobStatus.Failed)
            return -3;

        if (batchJob.JobStatus == JobStatus.Cancel)
            return -4;

        return 0;
    }

    /// <summary>
    /// Loads the defaults the same way as the agent commands, then queries either all jobs or the
    /// single job named by /Id. Both cases are printed as one JSON array of masked jobs. A null
    /// response in either case gives exit code -1.
    /// </summary>
    public static int StatusPackages(StatusPackagesArgs arguments)
    {
        ArgumentsFile? defaults = null;
        if (!String.IsNullOrEmpty(arguments.DefaultsJson))
        {
            Validate.File(nameof(arguments.DefaultsJson), arguments.DefaultsJson);
            defaults = ArgumentsFileDb.Get(arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey, false);
            if (defaults != null)
                ArgumentsFileDb.Create(defaults, arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey);
            Printer.Print(defaults, Log.DebugWriter, "ArgumentsFile");
        }

        List<BatchJob>? response = null;
        // With no /Id, the overload that returns a list is used, and JobFilter narrows that list.
        if (arguments.Id == null)
        {
            response = PackageCreator.Status(
                arguments.PrimaryAddress ?? defaults?.PrimaryAddress ?? CommandArgs.DefaultPrimaryAddress,
                arguments.PrimaryUsername ?? defaults?.PrimaryUsername,
                arguments.PrimaryPassword ?? defaults?.PrimaryPassword,
                arguments.JobFilter);
        }
        else
        {
            // With an /Id, the single-job overload is used. Its result is wrapped in a one-element
            // list so that the output shape matches the list case.
            var oneResponse = PackageCreator.Status(
                arguments.PrimaryAddress ?? defaults?.PrimaryAddress ?? CommandArgs.DefaultPrimaryAddress,
                arguments.PrimaryUsername ?? defaults?.PrimaryUsername,
                arguments.PrimaryPassword ?? defaults?.PrimaryPassword,
                arguments.Id,
                arguments.JobFilter);
            // A null single result leaves response null, so the command returns -1 instead of
            // printing an empty array.
            if (oneResponse != null)
            {
                response = new List<BatchJob> { oneResponse };
            }
        }
        if (response == null)
            return -1;

        // The jobs are masked in place just before serialization. Nothing is written back
        // anywhere, so only the output changes.
        foreach (var job in response)
        {
            Masker.Mask(job, "xxx");
        }

        var json = JsonSerializerUtil.SerializeToString(response);
        Log.Debug(json);
        Console.WriteLine(json);

        return 0;


    }

    /// <summary>
    /// Loads the defaults and resolves the connection the same way as StatusPackages, then blocks
    /// in PackageCreator.Wait for the job given by /Id. It returns -1 when Wait reports false and 0
    /// otherwise.
    /// </summary>
    public static int WaitPackages(WaitPackagesArgs arguments)
    {
        ArgumentsFile? defaults = null;
        if (!String.IsNullOrEmpty(arguments.DefaultsJson))
        {
            Validate.File(nameof(arguments.DefaultsJson), arguments.DefaultsJson);
            defaults = ArgumentsFileDb.Get(arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey, false);
            if (defaults != null)
                ArgumentsFileDb.Create(defaults, arguments.DefaultsJson, arguments.Crypto, arguments.CryptoKey);
            Printer.Print(defaults, Log.DebugWriter, "ArgumentsFile");
        }

        // A new, empty set of strings is handed to Wait on each run. Its contents are not read
        // again in this method.
        var died = new HashSet<string>();

        if (!PackageCreator.Wait(
                arguments.PrimaryAddress ?? defaults?.PrimaryAddress ?? CommandArgs.DefaultPrimaryAddress,
                arguments.PrimaryUsername ?? defaults?.PrimaryUsername,
                arguments.PrimaryPassword ?? defaults?.PrimaryPassword,
                arguments.Id,
                arguments.JobFilter,
                died))
            return -1;

        return 0;


    }
    /// <summary>
    /// Only a null CertificateFile is rejected, by logging an error and returning 99. An empty
    /// string is passed on to Certificate.CreateSelfSigned.
    /// </summary>
    private static int CreateCertificate(CreateCertificateArgs funcArgs)
    {
        if (funcArgs.CertificateFile == null)
        {
            Log.Error("Certificate filename (with .PFX extension) is required");
            return 99;
        }
        
        // The password is passed as parsed and may be null when /CertificatePassword is omitted.
        Certificate.CreateSelfSigned(funcArgs.CertificateFile, null, funcArgs.CertificatePassword);
        
        return 0;
    }

}

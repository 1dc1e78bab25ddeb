/*
 * Wraps primary-client.exe for the tests. Each method fills a command object (command, subcommand,
 * log level, log path) and a command-specific argument object, unparses both into command-line
 * tokens, runs the executable synchronously and checks its exit code. The arg-file and
 * packages-file steps also require their output file to exist afterwards. Tests call CreateArgFile
 * and AddPackagesFile first, then CreatePackages, which is given both file paths and the same
 * crypto type and key used to write them.
 */
using obdetia_model;
using garretec.arg_parser;
using garretec.log;
using garretec.system.security.cryptography;
using primary_client;

namespace obdetia_integration_test;

internal static class PrimaryClient
{
    /// <summary>
    /// Run by bare file name; Run moves the current directory next to this executable before any
    /// client call.
    /// </summary>
    private const string PrimaryClientExe = "primary-client.exe";
    
    /// <summary>
    /// Any exit code other than 0 makes AssertAreEqual throw, which stops the run before a test
    /// case starts.
    /// </summary>
    public static void ClearAgent(string primaryAddress, LogLevel? logLevel, string logPath)
    {
        var commandArgs = new CommandArgs
        {
            Command = primary_client.Command.Clear,
            SubCommand = Subcommand.Agent,
            LogLevel = logLevel,
            LogPath = logPath
        };

        var args = new ClearAgentArgs
        {
            PrimaryAddress = primaryAddress
        };

        // The two unparsed parts are split and passed on as a list, so each value stays one
        // argument.
        var unparse = Args.Unparse(commandArgs, false) + " " +
                      Args.Unparse(args, false);
        var argStrings = CommandLine.Split(unparse);
        var exitCode = Util.RunSync(PrimaryClientExe, argStrings.ToList());
        Util.AssertAreEqual(0, exitCode);
    }

    /// <summary>
    /// Registers agentAddress with the primary service and requires exit code 0; the username and
    /// password are set on the argument object as given, including null.
    /// </summary>
    public static void AddAgent(string primaryAddress, string agentAddress, string? agentUsername, string? agentPassword, LogLevel? logLevel, string? logPath)
    {
        var commandArgs = new CommandArgs
        {
            Command = primary_client.Command.Add,
            SubCommand = Subcommand.Agent,
            LogLevel = logLevel,
            LogPath = logPath
        };
 
        var args = new AddAgentArgs
        {
            PrimaryAddress = primaryAddress,
            AgentAddress = agentAddress,
            AgentUsername = agentUsername,
            AgentPassword =  agentPassword
        };

        var unparse = Args.Unparse(commandArgs, false) + " " +
                      Args.Unparse(args, false);
         var argStrings = CommandLine.Split(unparse);
         var exitCode = Util.RunSync(PrimaryClientExe, argStrings.ToList());
        Util.AssertAreEqual(0, exitCode);
    }

    /// <summary>
    /// Describes one package: its name, its size in GB (20 in the tests), the installer file, the
    /// expected installer exit code and the timeout. installerArgs is kept out of the argument
    /// object and added afterwards.
    /// </summary>
    public static void AddPackagesFile(
        string packagesFile,
        CryptoType cryptoType,
        string cryptoKey,
        string name,
        int? sizeGb,
        string installer,
        int? expectedInstallerExitCode,
        int? installerTimeoutMs,
        string? installerArgs,
        LogLevel? logLevel,
        string? logPath)
    {
        var commandsArgs = new CommandArgs
        {
            Command = primary_client.Command.Add,
            SubCommand = Subcommand.PackagesFile,
            LogLevel = logLevel,
            LogPath = logPath
        };

        var args = new AddPackagesFileArgs
        {
            PackagesFile = packagesFile,
            Crypto = cryptoType,
            CryptoKey = cryptoKey,
            Name = name,
            SizeGb = sizeGb,
            Installer = installer,
            InstallerExitCode = expectedInstallerExitCode,
            InstallerTimeoutMs = installerTimeoutMs
        };

        var unparse = Args.Unparse(commandsArgs, false) + " " +
                      Args.Unparse(args, false);
        var argStrings = CommandLine.Split(unparse);
        // Installer arguments are appended by hand as a single list entry, so the whole value
        // reaches the client as one argument.
        if (installerArgs != null)
        {
            var list = argStrings.ToList();
            list.Add("/InstallerArgs");
            list.Add(installerArgs);
            argStrings = list.ToArray();
        }

        var exitCode = Util.RunSync(PrimaryClientExe, argStrings.ToList());
        Util.AssertAreEqual(0, exitCode);
        // Exit code 0 is not enough on its own; the file must also exist, because CreatePackages
        // later reads it by path.
        Util.AssertIsTrue(File.Exists(packagesFile), "packagesFile : " + packagesFile);
    }

    /// <summary>
    /// Writes the arg file with the package type, the destination path and its credentials, the PU
    /// address and its credentials, and two fixed flags: NoSystemRestore true and
    /// DontCopyInstallerLocal false.
    /// </summary>
    public static void CreateArgFile(
        string argFile,
        CryptoType? cryptoType,
        string? cryptoKey,
        PackageType? packageType,
        string? path,
        string? pathUserName,
        string? pathPassword,
        string? puAddress,
        string? puUsername,
        string? puPassword,
        LogLevel? logLevel,
        string? logPath)
    {
        var commandsArgs = new CommandArgs
        {
            Command = primary_client.Command.Create,
            SubCommand = Subcommand.CreateArgsFile,
            LogLevel = logLevel,
            LogPath = logPath
        };

        var args = new CreateDefaultsJsonArgs
        {
            ArgFile = argFile,
            Crypto = cryptoType,
            CryptoKey = cryptoKey,
            Type = packageType,
            Path = path,
            PathUsername = pathUserName,
            PathPassword = pathPassword,
            PuAddress = puAddress,
            PuUsername = puUsername,
            PuPassword = puPassword,
            NoSystemRestore = true,
            DontCopyInstallerLocal = false,
        };

        // Unlike the other methods, the two token lists are joined directly instead of being
        // unparsed to one string and split again.
        var argStringList = Args.UnparseToStringList(commandsArgs, false).Concat(Args.UnparseToStringList(args, false))
            .ToList();
        var exitCode = Util.RunSync(PrimaryClientExe, argStringList);
        Util.AssertAreEqual(0, exitCode);
        Util.AssertIsTrue(File.Exists(argFile), "argFile : " + argFile);
    }

    /// <summary>
    /// Starts package creation on the primary service from the two files. The exit code is compared
    /// with the caller's expected value rather than with 0, so failure cases can expect -3.
    /// </summary>
    public static void CreatePackages(
        string primaryAddress,
        string packagesFile,
        string argFile,
        CryptoType? cryptoType,
        string? cryptoKey,
        bool waitForDone,
        int expectedCreatePackagesExitCode,
        LogLevel? logLevel,
        string logPath)
    {
        var commandsArgs = new CommandArgs
        {
            Command = primary_client.Command.Create,
            SubCommand = Subcommand.Default,
            LogLevel = logLevel,
            LogPath = logPath
        }; 

        var args = new CreatePackagesArgs
        {
            PrimaryAddress = primaryAddress,
            PackagesFile = packagesFile,
            ArgFile = argFile,
            Crypto = cryptoType,
            CryptoKey = cryptoKey,
            WaitForDone = waitForDone
        };

        var unparse = Args.Unparse(commandsArgs, false) + " " +
                      Args.Unparse(args, false);
        var argStrings = CommandLine.Split(unparse);
        var exitCode = Util.RunSync(PrimaryClientExe, argStrings.ToList());
        // On a mismatch, the message includes the client arguments joined with spaces, so the
        // failing command can be seen in full.
        Util.AssertAreEqual(expectedCreatePackagesExitCode, exitCode, $"primary-client.exe " + string.Join(' ', argStrings));
    }
}

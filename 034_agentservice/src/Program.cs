/*
 * Entry point for a command-line tool that either runs an HTTPS web host or installs, uninstalls,
 * starts, stops, updates or resets it as a Windows service. Main loads the stored settings first,
 * then hands control to the shared console-app runner together with Parse, which picks one command
 * method and its argument object. Every command method merges command-line values over the stored
 * settings over the constants declared here, in that order, before calling AgentService or
 * building the host. Run also makes sure a certificate exists before Kestrel is configured,
 * because every endpoint listens with HTTPS.
 */
using garretec.system.console_app;
using garretec.arg_parser;
using garretec.log;
using System;
using agent_service.Configuration;
using agent_service.Internal;
using garretec.system.reflection;
using System.IO;
using garretec.system.security.principal;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using primary_client;

namespace agent_service;

using garretec.log.microsoft;
using garretec.system.service_process;
using garretec.system.security.cryptography;
using agent_service.Sample;

public class Program
{
    public const int DefaultPort = 9074;
    internal const int DefaultReleaseResourceDelayMs = 15_000;
    /// <summary>
    /// On Windows the path keeps the %temp% token as text, while other systems get the resolved
    /// temporary folder with the same subfolder appended.
    /// </summary>
    internal static readonly string DefaultLogPath = OperatingSystem.IsWindows() ? @"%temp%\obdetia" : Path.Combine(Path.GetTempPath(), "obdetia");
    internal const garretec.log.LogLevel DefaultLogLevel = garretec.log.LogLevel.Info;
    internal const bool DefaultEnableSwagger = false;
    /// <summary>
    /// The hex literal is larger than int.MaxValue, so unchecked is needed to reinterpret its bits
    /// as a negative int instead of failing to compile.
    /// </summary>
    public const int TimeoutErrorCode = unchecked((int)0xf3e45643);
    /// <summary>
    /// Set once by Run from /Mock, defaulting to false when the switch is absent.
    /// </summary>
    internal static bool Mock { get; private set; }

    /// <summary>
    /// Holds the built host so other code can reach it after Run starts it; it is null until Run
    /// builds it.
    /// </summary>
    internal static IHost MyHost { get; set; }

    /// <summary>
    /// Loaded once in Main and shared by every command; Run overwrites its fields in place with the
    /// merged values.
    /// </summary>
    internal static AppSettings AppSettings { get; set; }
    
    public static int Main(string[] args)
    {
        // Settings must be loaded before the runner starts, because the log-level and log-path
        // lambdas below fall back to them.
        AppSettings = AppSettingsReader.Load();
        // The lambdas tell the runner when to show help, and which log level and path to use:
        // /LogLevel wins, otherwise the stored level is converted by LogLevelTranslator; /LogPath
        // wins over the stored path.
        return garretec.system.console_app.Program.Main<CommandArgs, Program>(args,
            (args) => args.Command == Command.Help || args.Help == true,
            (args) => args.LogLevel == null ? LogLevelTranslator.ConvertToBrisatec(AppSettings.LogLevel) : args.LogLevel,
            (args) => args.LogPath ?? AppSettings.LogPath,
            Parse);
    }

    /// <summary>
    /// Writes usage text for every command, taking the name and version from the running assembly.
    /// </summary>
    private static void PrintHelp(TextWriter writer)
    {
        writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
        writer.WriteLine("Usage    : agent-service [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
        writer.WriteLine($"Descr    : a service that runs obdetia-packager");
        writer.WriteLine("Note     : this program must be run with administrator privileges");
        writer.WriteLine("Commands :");
        writer.WriteLine("(none) or Run");
        writer.WriteLine($"   starts a web service on https://localhost:{DefaultPort}");
        writer.WriteLine("   Usage: agent-service Run");
        writer.WriteLine("          [/Mock] (in this mode it will not do any actual work)");
        writer.WriteLine("          /AgentUsername <user> /AgentPassword <pass>");
        writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
        writer.WriteLine("          [/EnableSwagger]");
        writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
        writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertificatePassword <pass>] (enables HTTPS)");
        writer.WriteLine("Install");
        writer.WriteLine("   Installs this program as a windows service");
        writer.WriteLine("   Usage: agent-service Install");
        writer.WriteLine("          /AgentUsername <user> /AgentPassword <pass> (authentication info)");
        writer.WriteLine("          [/ServiceUsername <domain\\user>] [/ServicePassword <pass>]");
        writer.WriteLine("             (if username is blank, a user named obdetia_services will be created.  Use username 'local system' to install as local system.)");
        writer.WriteLine("          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
        writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
        writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
        writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertificatePassword <pass>] (enables HTTPS)");
        writer.WriteLine("          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword \"<pass>\" (auto add agent to primary)");
        writer.WriteLine("          [/SkipOptimizations] (skip os optimizations)");
        writer.WriteLine("          [/SkipRuntimes] (skip installing runtimes)");
        writer.WriteLine("          [/Fa1LicenseFile <path\\FlexApp_One.lic>] (copies fa1 license file into bundler subfolder)");
        writer.WriteLine("Uninstall");
        writer.WriteLine("   Uninstalls this program from windows services");
        writer.WriteLine("   Usage: agent-service Uninstall");
        writer.WriteLine("          [/PrimaryAddress <https://server:9075>] /PrimaryUsername <user> /PrimaryPassword \"<pass>\" (auto remove agent from primary)");
        writer.WriteLine("Start");
        writer.WriteLine("   Starts this program once it has been installed as a windows service");
        writer.WriteLine("   Usage: agent-service Start");
        writer.WriteLine("Stop");
        writer.WriteLine("   Stops this program once it has been installed as a windows service");
        writer.WriteLine("   Usage: agent-service Stop");
        writer.WriteLine("Update");
        writer.WriteLine("   Updates this programs configuration");
        writer.WriteLine("   Usage: agent-service Update");
        writer.WriteLine("          [/AgentUsername <user>] [/AgentPassword <pass>]");
        writer.WriteLine("          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
        writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
        writer.WriteLine("          [/EnableSwagger]");
        writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
        writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertificatePassword <pass>] (enables HTTPS)");
        writer.WriteLine("Reset");
        writer.WriteLine("   Resets this programs configuration to default");
        writer.WriteLine("   Usage: agent-service Reset");
        writer.WriteLine("Help");
        writer.WriteLine("   Display help");
        writer.WriteLine("   Usage: agent-service Help");
    }

    private static void Parse(string[] args,
        out CommandArgs commandArgs,
        out object functionArgs,
        out Func<int> function)
    {
        // Only the command and subcommand are read here. Each branch then parses the full argument
        // list again into its own argument type; each pass lets through the switches of the other
        // (the shared /LogPath and /LogLevel stand beside the command's own).
        commandArgs = Args.Parse<CommandArgs>(args, true);
        // Help is handled before the administrator check, so it works without elevated rights.
        if (commandArgs.Command == Command.Help)
        {
            functionArgs = commandArgs;
            function = () => {
                PrintHelp(Log.ConsoleWriter);
                return 0;
            }; 
        }
        else if (!Identity.IsAdministrator())
        {
            functionArgs = commandArgs;
            function = () => {
                Log.Error("this program must be run with administrator privileges");
                return -1;
            };
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Run)
        {
            var funcArgs = Args.Parse<RunArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Run(funcArgs, AppSettings, args);  
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Install)
        {
            var funcArgs = Args.Parse<InstallArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Install(funcArgs, AppSettings);  
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Uninstall)
        {
            var funcArgs = Args.Parse<UninstallArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Uninstall(funcArgs, AppSettings);  
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Start)
        {
            var funcArgs = Args.Parse<StartArgs>(args, true);
            functionArgs = funcArgs;
            function = Start;  
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Stop)
        {
            var funcArgs = Args.Parse<StopArgs>(args, true);
            functionArgs = funcArgs;
            function = Stop;
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Update)
        {
            var funcArgs = Args.Parse<UpdateArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Update(funcArgs, AppSettings);  
        }
        else if (commandArgs.SubCommand == null && commandArgs.Command == Command.Reset)
        {
            var funcArgs = Args.Parse<ResetArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Reset(funcArgs, AppSettings);  
        }
        else  
        {
            // Any subcommand, or a command without a branch, ends parsing with an exception
            // instead of a function.
            throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
        }
    }

    private static int Run(RunArgs arguments, AppSettings appSettings, string[] rawArgs)
    {
        // Each value below resolves as command line, then stored setting, then default; for
        // example, with no /Port and no stored port, Port becomes 9074.
        Mock = arguments.Mock ?? false;
        appSettings.Port = arguments.Port ?? AppSettings?.Port ?? DefaultPort;
        appSettings.EnableSwagger = arguments.EnableSwagger ?? AppSettings?.EnableSwagger ?? false;
        appSettings.AuthUsername = arguments.AgentUsername ?? AppSettings?.AuthUsername;
        appSettings.AuthPassword = arguments.AgentPassword ?? AppSettings?.AuthPassword;
        appSettings.ReleaseResourceDelayMs = arguments.ReleaseResourceDelayMs ?? AppSettings?.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs;
        appSettings.CertificateFile = arguments.CertificateFile ?? AppSettings?.CertificateFile;
        appSettings.CertificatePassword = arguments.CertificatePassword ?? AppSettings?.CertificatePassword;
        // Must run before Print and host building, because it may replace both the certificate
        // path and its password.
        appSettings.CertificateFile = CreateSelfSignedCertIfNeeded(appSettings);
        appSettings.Print(Log.DebugWriter);
        // Port.Value is safe here because the merge above always ends at DefaultPort.
        MyHost = CreateHostBuilder(rawArgs, 
                port:appSettings.Port.Value, 
                certificateFile: appSettings.CertificateFile, 
                certificatePassword: appSettings.CertificatePassword)
            .Build();
        // Blocks until the host shuts down, so 0 is returned only after the web service has
        // stopped.
        MyHost.Run();

        return 0;
    }

    private static int Install(InstallArgs arguments, AppSettings appSettings)
    {
        // Port, agent credentials, release delay and certificate fall back to stored settings;
        // service account, log options, primary-server details and the skip switches come only
        // from the command line.
        AgentService.Install(serviceUsername: arguments.ServiceUsername,
            servicePassword: arguments.ServicePassword,
            serviceLogLevel: arguments.ServiceLogLevel,
            serviceLogPath: arguments.ServiceLogPath,
            port: arguments.Port ?? appSettings.Port ?? DefaultPort,
            authUsername: arguments.AgentUsername ?? appSettings.AuthUsername,
            authPassword: arguments.AgentPassword ?? appSettings.AuthPassword,
            noAuth: arguments.NoAuth,
            releaseResourceDelayMs: arguments.ReleaseResourceDelayMs ?? appSettings.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs,
            certificateFile: arguments.CertificateFile ?? appSettings.CertificateFile,
            certificatePassword: arguments.CertificatePassword ?? appSettings.CertificatePassword,
            primaryAddress: arguments.PrimaryAddress,
            primaryUsername: arguments.PrimaryUsername,
            primaryPassword: arguments.PrimaryPassword,
            skipOptimizations: arguments.SkipOptimizations,
            skipRuntimes:arguments.SkipRuntimes,
            fa1LicenseFile: arguments.Fa1LicenseFile);

        return 0;
    }

    private static int Uninstall(UninstallArgs arguments, AppSettings appSettings)
    {
        // Waits in 250 ms steps for up to 60,000 ms; the port comes only from stored settings or
        // the default, never from the command line.
        AgentService.Uninstall(
            sleepTimeInMs: 250,
            timeoutInMs: 1000 * 60,
            port: appSettings.Port ?? DefaultPort,
            primaryAddress: arguments.PrimaryAddress,
            primaryUsername: arguments.PrimaryUsername,
            primaryPassword: arguments.PrimaryPassword);

        return 0;
    }

    private static int Start()
    {
        AgentService.Start();
        return 0;
    }

    private static int Stop()
    {
        AgentService.Stop();
        return 0;
    }

    private static int Update(UpdateArgs arguments, AppSettings appSettings)
    {
        // Unlike Install, the agent username and password are passed only from the command line,
        // with no fallback to stored settings.
        AgentService.Update(port: arguments.Port ?? appSettings.Port ?? DefaultPort,
            enableSwagger: arguments.EnableSwagger ?? appSettings.EnableSwagger ?? false,
            serviceLogLevel: arguments.ServiceLogLevel,
            serviceLogPath: arguments.ServiceLogPath,
            authUsername: arguments.AgentUsername,
            authPassword: arguments.AgentPassword,
            releaseResourceDelayMs: arguments.ReleaseResourceDelayMs ?? appSettings.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs,
            certificateFile: arguments.CertificateFile ?? appSettings.CertificateFile,
            certificatePassword: arguments.CertificatePassword ?? appSettings.CertificatePassword);
        return 0;
    }

    private static int Reset(ResetArgs arguments, AppSettings appSettings)
    {
        // Ignores both the parsed arguments and the stored settings, and passes only the constants
        // declared in this class.
        AgentService.Reset(DefaultPort, false, DefaultLogLevel, DefaultLogPath, DefaultReleaseResourceDelayMs);
        return 0;
    }

    /// <summary>
    /// Returns the certificate path Kestrel should use, creating a self-signed certificate when
    /// none is configured.
    /// </summary>
    private static string CreateSelfSignedCertIfNeeded(AppSettings appSettings)
    {
        string certFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent-service.cert.pfx");
        // A certificate is generated when no file is configured, or when the configured file is
        // the default path beside the executable and is missing; a missing file at any other path
        // is returned unchanged.
        if (string.IsNullOrEmpty(appSettings.CertificateFile) || (!File.Exists(appSettings.CertificateFile) && appSettings.CertificateFile == certFile))
        {
            Log.Debug("no cert pfx provided, creating self signed cert");
            appSettings.CertificateFile = certFile;
            // Each generated certificate gets a fresh random GUID as its password, so an older
            // file at the default path could not be opened with it and is deleted first.
            appSettings.CertificatePassword = Guid.NewGuid().ToString();
            if (File.Exists(appSettings.CertificateFile))
            {
                File.Delete(appSettings.CertificateFile);
            }
            Certificate.CreateSelfSigned(appSettings.CertificateFile, null, appSettings.CertificatePassword);
            // Passes the new path and password on, so later starts can read the same certificate
            // and password from the stored settings.
            AgentService.Update(appSettings.CertificateFile, appSettings.CertificatePassword);
        }

        return appSettings.CertificateFile;
    }

    private static IHostBuilder CreateHostBuilder(string[] args, int port, string certificateFile, string certificatePassword) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureAppConfiguration((_, builder) =>
            {
                // The optional configuration file is named after the assembly, for example
                // "agent-service.appsettings.json" when the assembly is named agent-service.
                var filename = typeof(Program).Assembly.GetName().Name + ".appsettings.json";
                builder.AddJsonFile(filename, optional: true, reloadOnChange: true);
            })
            .ConfigureLogging(logging =>
            {
                // The default providers are removed so host and framework logging go only through
                // the provider added by AddLog.
                logging.ClearProviders();
                logging.AddLog();
            })
            .ConfigureServices((_, services) => services.AddHostedService<LifetimeEventsHostedServiceSample>())
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder
                    .UseStartup<Startup>()
                    .UseShutdownTimeout(TimeSpan.FromSeconds(10))
                    .UseUrls()
                    .UseKestrel(options =>
                    {
                        // Both endpoints share the one port and certificate; the IPv6 loopback
                        // endpoint loads the file by path and password.
                        options.Listen(System.Net.IPAddress.IPv6Loopback, port, listenOptions => listenOptions.UseHttps(certificateFile, certificatePassword));
                        // The all-addresses endpoint gets a certificate object built from the same
                        // file and password.
                        options.Listen(System.Net.IPAddress.Any, port, listenOptions => listenOptions.UseHttps(new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateFile, certificatePassword)));
                    });
            });
}

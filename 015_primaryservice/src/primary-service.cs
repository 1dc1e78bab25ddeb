/*
 * Command-line entry point and service controller. Main loads the settings, then hands the
 * arguments to a console-app runner, whose Parse callback picks one handler per command. The
 * Program handlers merge command-line values over the loaded AppSettings and the built-in
 * defaults, then call PrimaryService. PrimaryService loads, edits and saves the raw settings file,
 * opens or closes a firewall rule, and installs, starts, stops or removes the service. Run builds
 * and blocks on a web host that listens with HTTPS on the chosen port, creating a self-signed
 * certificate first when none is configured. The static AppSettings must be loaded before any
 * callback runs.
 */
using garretec.arg_parser;
using garretec.log;
using garretec.log.microsoft;
using garretec.system.console_app;
using garretec.system.directory_services;
using garretec.system.installer;
using garretec.system.io;
using garretec.system.reflection;
using garretec.system.security.cryptography;
using garretec.system.security.principal;
using garretec.system.service_process;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using primary_service.Configuration;
using primary_service.Internal;
using primary_service.Sample;
using System;
using System.IO;
using System.Linq;
using System.Net;
using LogLevel = garretec.log.LogLevel;

namespace primary_service;

/// <summary>
/// Operations on the installed service and its saved settings. Every method here first logs its
/// arguments through Log.MethodParams.
/// </summary>
internal static class PrimaryService
{
    /// <summary>
    /// Install, Uninstall, Start and Stop all pass this name to Service, so each of them must see
    /// the same value.
    /// </summary>
    internal const string ServiceName = "lw-primary-service";

    private const string DisplayName = "Renvetor Labs FlexApp Packaging Automation Primary";
    private const string Description = "Master controller, allows remote execution of FlexApp Packager functionality.";
    private const string UserDescription = "Service account for primary-service";
    private const ServiceBootFlag BootFlag = ServiceBootFlag.AutoStart;
    /// <summary>
    /// Install opens the firewall rule and Uninstall closes it under this same name, each together
    /// with a port.
    /// </summary>
    private static readonly string FirewallRuleName = "Renvetor Labs FlexApp Packaging Automation Primary Firewall Rule";

    public static void Install(
        string? serviceUsername,
        string? servicePassword,
        LogLevel? serviceLogLevel,
        string? serviceLogPath,
        int? port,
        string? authUsername,
        string? authPassword,
        bool? noAuth,
        int? releaseResourceDelayMs,
        string? certificateFile,
        string? certificatePassword)
    {
        // Each password is logged as "***" when supplied and as null when absent, so the log shows
        // whether it was given without showing its text.
        Log.MethodParams(serviceUsername, servicePassword is null ? null : "***", serviceLogLevel, serviceLogPath, port, authUsername, authPassword is null ? null : "***", noAuth, releaseResourceDelayMs, certificateFile, certificatePassword is null ? null : "***");
        // Only an explicit noAuth of true skips the check; null and false both require a non-empty
        // username and password. The throw comes before the try block, so no rollback runs.
        if (noAuth is not true && (string.IsNullOrEmpty(authUsername) || string.IsNullOrEmpty(authPassword)))
        {
            throw new Exception("authUsername and authPassword are required");
        }

        try
        {
            // The settings file is written first, with Swagger forced off. Null arguments keep
            // their saved values.
            Update(port: port, enableSwagger: false, serviceLogLevel, serviceLogPath, authUsername, authPassword, releaseResourceDelayMs, certificateFile, certificatePassword);

            // From Program.Install the port is already resolved, so the DefaultPort fallback
            // matters only for other callers.
            garretec.system.installer.Firewall.OpenPort(
                FirewallRuleName,
                port: port ?? Program.DefaultPort
            );

            // The service user is configured only when a username is given. Otherwise
            // Service.Install receives the null or empty username as it is.
            if (!string.IsNullOrEmpty(serviceUsername))
            {
                DirectoryServices.ConfigureServiceUser(serviceUsername, servicePassword, UserDescription);
            }

            var assemblyPath = typeof(PrimaryService).Assembly.Location;
            // Swaps the trailing ".dll" of the running assembly for ".exe". For example,
            // C:\svc\primary-service.dll becomes C:\svc\primary-service.exe.
            assemblyPath = assemblyPath[..^".dll".Length] + ".exe";
            Service.Install(
                name: ServiceName,
                path: assemblyPath,
                displayName: DisplayName,
                description: Description,
                serviceBootFlag: BootFlag,
                serviceUsername: serviceUsername,
                servicePassword: servicePassword
            );

            // add db folder permissions
            string? dbFolder = Path.GetDirectoryName(AgentDb.DbFile);
            // Path.GetDirectoryName returns null for a root path; in that case folder creation and
            // the permission grant are both skipped.
            if (dbFolder != null && !Directory.Exists(dbFolder))
            {
                Directory.CreateDirectory(dbFolder);
            }

            // A SID can only be looked up when a service username exists. The folder is checked
            // again because creation above may not have happened.
            if (!string.IsNullOrEmpty(serviceUsername) && !string.IsNullOrEmpty(dbFolder) && Directory.Exists(dbFolder))
            {
                // give the service user full control over the db folder
                string serviceUserSid = Identity.GetSid(serviceUsername);
                DirectoryUtil.GiveUserFullControl(dbFolder, serviceUserSid);
            }
        }
        catch (Exception e)
        {
            // Any failure in the steps above triggers a rollback through Uninstall. Uninstall
            // touches only the service and the firewall rule, so settings already saved by Update
            // stay saved.
            Log.Error($"'{e.GetType().Name}' '{e.Message}' an error occurred during install, attempting uninstall");
            try
            {
                // Passes the same 250 ms and 60000 ms values that the Uninstall command uses (1000
                // * 60).
                Uninstall(250, 60000, port);
            }
            catch (Exception e2)
            {
                Log.Error($"'{e2.GetType().Name}' '{e2.Message}' an error occurred during install, attempted uninstall, it failed too");
            }

            // A failed rollback is only logged. The original install exception is then rethrown
            // with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// The port must match the one opened at install time for the firewall rule to close cleanly. A
    /// null port falls back to DefaultPort.
    /// </summary>
    public static void Uninstall(int sleepTimeInMs, int timeoutInMs, int? port)
    {
        Log.MethodParams(sleepTimeInMs, timeoutInMs, port);
        Service.Uninstall(ServiceName, sleepTimeInMs, timeoutInMs);
        garretec.system.installer.Firewall.ClosePort(FirewallRuleName, port ?? Program.DefaultPort);
    }

    public static void Update(
        int? port,
        bool? enableSwagger,
        LogLevel? serviceLogLevel,
        string? serviceLogPath,
        string? authUsername,
        string? authPassword,
        int? releaseResourceDelayMs,
        string? certificateFile,
        string? certificatePassword
        )
    {
        Log.MethodParams(port, serviceLogLevel, serviceLogPath, authUsername, authPassword is null ? null : "***", releaseResourceDelayMs, certificateFile, certificatePassword is null ? null : "***");
        // If loading yields null, the method returns without saving anything.
        RawAppSettings rawAppSettings = RawAppSettingsSerializer.Load()!;
        if (rawAppSettings == null)
        {
            return;
        }

        // Each non-null argument replaces the stored value and each null keeps it. For example,
        // port 8443 with every other argument null changes only Port.
        rawAppSettings.Port = port ?? rawAppSettings.Port;
        rawAppSettings.EnableSwagger = enableSwagger ?? rawAppSettings.EnableSwagger;
        // The level is translated to the hosting log-level name. When the translation yields null,
        // the stored default level is kept.
        rawAppSettings.Logging.LogLevel.Default = LogLevelTranslator.TranslateToMs(serviceLogLevel)?.ToString() ?? rawAppSettings.Logging.LogLevel.Default;
        rawAppSettings.Logging.LogPath = serviceLogPath ?? rawAppSettings.Logging.LogPath;
        rawAppSettings.AuthUsername = authUsername ?? rawAppSettings.AuthUsername;
        rawAppSettings.AuthPassword = authPassword ?? rawAppSettings.AuthPassword;
        rawAppSettings.ReleaseResourceDelayMs = releaseResourceDelayMs ?? rawAppSettings.ReleaseResourceDelayMs;
        rawAppSettings.CertificateFile = certificateFile ?? rawAppSettings.CertificateFile;
        rawAppSettings.CertificatePassword = certificatePassword ?? rawAppSettings.CertificatePassword;
        RawAppSettingsSerializer.Save(rawAppSettings);
    }

    /// <summary>
    /// Certificate-only variant. CreateSelfSignedCertIfNeeded uses it to persist a newly generated
    /// file and password.
    /// </summary>
    public static void Update(
        string? certificateFile,
        string? certificatePassword
        )
    {
        Log.MethodParams(certificateFile, certificatePassword is null ? null : "***");
        RawAppSettings rawAppSettings = RawAppSettingsSerializer.Load()!;
        if (rawAppSettings == null)
        {
            return;
        }

        rawAppSettings.CertificateFile = certificateFile ?? rawAppSettings.CertificateFile;
        rawAppSettings.CertificatePassword = certificatePassword ?? rawAppSettings.CertificatePassword;
        RawAppSettingsSerializer.Save(rawAppSettings);
    }

    public static void Reset(
        int defaultPort,
        bool defaultEnableSwagger,
        LogLevel defaultServiceLogLevel,
        string defaultServiceLogPath,
        int defaultReleaseResourceDelayMs,
        int defaultCreatePackagesPollResourceIntervalMs,
        int defaultCreatePackagesPollActionStatusIntervalMs,
        int defaultCreatePackagesMaxIdleTimeMs,
        int defaultCreatePackagesMaxJobTimeMs)
    {
        Log.MethodParams();
        // Unlike Update, every listed field is overwritten whatever was saved. Credentials and
        // certificate are set to null, so the next Run generates a self-signed certificate.
        RawAppSettings rawAppSettings = RawAppSettingsSerializer.Load()!;
        if (rawAppSettings == null)
        {
            return;
        }

        rawAppSettings.Port = defaultPort;
        rawAppSettings.EnableSwagger = defaultEnableSwagger;
        // If TranslateToMs yields null, the stored default level becomes null.
        rawAppSettings.Logging.LogLevel.Default = LogLevelTranslator.TranslateToMs(defaultServiceLogLevel)?.ToString();
        rawAppSettings.Logging.LogPath = defaultServiceLogPath;
        rawAppSettings.AuthUsername = null;
        rawAppSettings.AuthPassword = null;
        rawAppSettings.ReleaseResourceDelayMs = defaultReleaseResourceDelayMs;
        rawAppSettings.CreatePackagesPollResourceIntervalMs = defaultCreatePackagesPollResourceIntervalMs;
        rawAppSettings.CreatePackagesPollActionStatusIntervalMs = defaultCreatePackagesPollActionStatusIntervalMs;
        rawAppSettings.CreatePackagesMaxIdleTimeMs = defaultCreatePackagesMaxIdleTimeMs;
        rawAppSettings.CreatePackagesMaxJobTimeMs = defaultCreatePackagesMaxJobTimeMs;
        rawAppSettings.CertificateFile = null;
        rawAppSettings.CertificatePassword = null;
        RawAppSettingsSerializer.Save(rawAppSettings);
    }

    /// <summary>
    /// Start the service
    /// </summary>
    public static void Start()
    {
        Log.MethodParams();
        Service.Start(ServiceName);
    }

    /// <summary>
    /// Stop the service
    /// </summary>
    public static void Stop()
    {
        Log.MethodParams();
        Service.Stop(ServiceName);
    }
}

public class Program
{
    #region cli constants and properties

    /// <summary>
    /// Final fallback for the listening and firewall port, and the port shown in the help text.
    /// </summary>
    internal const int DefaultPort = 9075;
    /// <summary>
    /// A subfolder of the temp directory. On Windows it is stored as a literal %temp% string and
    /// left unexpanded here.
    /// </summary>
    internal static readonly string DefaultLogPath = OperatingSystem.IsWindows() ? @"%temp%\obdetia" : Path.Combine(Path.GetTempPath(), "obdetia");
    internal const LogLevel DefaultLogLevel = LogLevel.Debug;
    internal const bool DefaultEnableSwagger = false;
    /// <summary>
    /// 20000 ms is 20 seconds.
    /// </summary>
    internal const int DefaultReleaseResourceDelayMs = 20000;
    internal const int DefaultCreatePackagesPollResourceIntervalMs = 5000;
    internal const int DefaultCreatePackagesPollActionStatusIntervalMs = 5000;
    /// <summary>
    /// 7200000 ms is 2 hours.
    /// </summary>
    internal const int DefaultCreatePackagesMaxIdleTimeMs = 7200000;
    /// <summary>
    /// 3600000 ms is 1 hour.
    /// </summary>
    internal const int DefaultCreatePackagesMaxJobTimeMs = 3600000;

    /// <summary>
    /// Set only by Run, from the /Mock argument, and false when it is absent.
    /// </summary>
    internal static bool Mock { get; private set; }
    /// <summary>
    /// Assigned by Run just before the host starts blocking.
    /// </summary>
    internal static IHost? MyHost { get; set; }
    /// <summary>
    /// Loaded once in Main. The runner callbacks and command handlers dereference it with the
    /// null-forgiving operator.
    /// </summary>
    internal static AppSettings? AppSettings { get; set; }

    #endregion cli constants and properties

    #region main

    public static int Main(string[] args)
    {
        // Must run before the runner, because getLogLevel, getLogPath and every handler read
        // AppSettings.
        AppSettings = AppSettingsReader.Load();
        // Help is shown for the Help command or the /Help flag. Log level and log path come from
        // the arguments first, then from the settings.
        return global::garretec.system.console_app.Program.Main<CommandArgs, Program>(
            args,
            getHelp: (CommandArgs a) => { return a.Command == Command.Help || a.Help == true; },
            getLogLevel: (CommandArgs a) =>
            {
                // The settings hold a hosting log level, so it is converted back to the library
                // LogLevel used by Log.
                return a.LogLevel ?? LogLevelTranslator.ConvertToBrisatec(AppSettings!.LogLevel);
            },
            getLogPath: (CommandArgs a) => a.LogPath ?? AppSettings!.LogPath,
            parse: Parse
        );
    }

    private static void PrintHelp(TextWriter writer)
    {
        writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
        writer.WriteLine("Usage    : primary-service [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
        writer.WriteLine("Descr    : a service that controls multiple agent-service instances");
        writer.WriteLine("Note     : this program must be run with administrator privileges");
        writer.WriteLine("Commands :");
        writer.WriteLine("(none) or Run");
        writer.WriteLine($"   starts a web service on https://localhost:{DefaultPort}");
        writer.WriteLine("   Usage: primary-service");
        writer.WriteLine("          [/Mock] (in this mode it will not do any actual work)");
        writer.WriteLine("          /PrimaryUsername <user> /PrimaryPassword <pass>");
        writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
        writer.WriteLine("          [/EnableSwagger]");
        writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
        writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertificatePassword <pass>] (enables HTTPS)");
        writer.WriteLine("Install");
        writer.WriteLine("   Installs this program as a windows service");
        writer.WriteLine("   Usage: primary-service Install");
        writer.WriteLine("          /PrimaryUsername <user> /PrimaryPassword <pass> (authentication info)");
        writer.WriteLine("          [/ServiceUsername <domain\\user>] [/ServicePassword <pass>]");
        writer.WriteLine("          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
        writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
        writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
        writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertificatePassword <pass>] (enables HTTPS)");
        writer.WriteLine("Uninstall");
        writer.WriteLine("   Uninstalls this program from windows services");
        writer.WriteLine("   Usage: primary-service Uninstall");
        writer.WriteLine("Start");
        writer.WriteLine("   Starts this program once it has been installed as a windows service");
        writer.WriteLine("   Usage: primary-service Start");
        writer.WriteLine("Stop");
        writer.WriteLine("   Stops this program once it has been installed as a windows service");
        writer.WriteLine("   Usage: primary-service Stop");
        writer.WriteLine("Update");
        writer.WriteLine("   Updates this programs configuration");
        writer.WriteLine("   Usage: primary-service Update");
        writer.WriteLine("          [/PrimaryUsername <user>] [/PrimaryPassword <pass>]");
        writer.WriteLine("          [/ServiceLogPath <folder>] [/ServiceLogLevel <level>]");
        writer.WriteLine($"          [/Port <port>] (defaults to port -> appsettings.port -> {DefaultPort})");
        writer.WriteLine("          [/EnableSwagger]");
        writer.WriteLine("          [/ReleaseResourceDelayMs <ms>]");
        writer.WriteLine("          [/CertificateFile <path\\whatever.pfx>] [/CertificatePassword <pass>] (enables HTTPS)");
        writer.WriteLine("Reset");
        writer.WriteLine("   Resets this programs configuration to default");
        writer.WriteLine("   Usage: primary-service Reset");
        writer.WriteLine("Help");
        writer.WriteLine("   Display help");
        writer.WriteLine("   Usage: primary-service Help");
    }

    /// <summary>
    /// Picks one handler closure and its typed arguments. The runner invokes the closure later;
    /// Parse itself does no work.
    /// </summary>
    private static void Parse(string[] args, out CommandArgs commandArgs, out object? functionArgs, out Func<int>? function)
    {
        commandArgs = Args.Parse<CommandArgs>(args, true)!;

        // Help is checked before the administrator test, so help works without elevated rights.
        if (commandArgs.Command == Command.Help)
        {
            functionArgs = commandArgs;
            function = () =>
            {
                PrintHelp(Log.ConsoleWriter);
                return 0;
            };
            return;
        }

        // Without administrator rights, every other command is replaced by a closure that logs an
        // error and returns -1.
        if (!garretec.system.security.principal.Identity.IsAdministrator())
        {
            functionArgs = commandArgs;
            function = () =>
            {
                Log.Error("this program must be run with administrator privileges");
                return -1;
            };
            return;
        }

        // Each command is accepted only with no subcommand. Its typed arguments are parsed again
        // from the same raw args.
        if (commandArgs.Command == Command.Run && commandArgs.SubCommand == null)
        {
            var funcArgs = Args.Parse<RunArgs>(args, true);
            functionArgs = funcArgs;
            // The raw args are forwarded so the host builder sees the same command line.
            function = () => Run(funcArgs, AppSettings!, rawArgs: args);
            return;
        }

        if (commandArgs.Command == Command.Install && commandArgs.SubCommand == null)
        {
            var funcArgs = Args.Parse<InstallArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Install(funcArgs, AppSettings!);
            return;
        }

        if (commandArgs.Command == Command.Uninstall && commandArgs.SubCommand == null)
        {
            var funcArgs = Args.Parse<UninstallArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Uninstall(AppSettings!);
            return;
        }

        if (commandArgs.Command == Command.Start && commandArgs.SubCommand == null)
        {
            var funcArgs = Args.Parse<StartArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Start();
            return;
        }

        if (commandArgs.Command == Command.Stop && commandArgs.SubCommand == null)
        {
            var funcArgs = Args.Parse<StopArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Stop();
            return;
        }

        if (commandArgs.Command == Command.Update && commandArgs.SubCommand == null)
        {
            var funcArgs = Args.Parse<UpdateArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Update(funcArgs, AppSettings!);
            return;
        }

        if (commandArgs.Command == Command.Reset && commandArgs.SubCommand == null)
        {
            var funcArgs = Args.Parse<ResetArgs>(args, true);
            functionArgs = funcArgs;
            function = () => Reset(funcArgs, AppSettings!);
            return;
        }

        // Any other command and subcommand pair, for example Run with a subcommand, ends in this
        // exception.
        throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
    }

    private static int Run(RunArgs arguments, AppSettings appSettings, string[] rawArgs)
    {
        // Run is called with the static AppSettings, so each line reads the property it is about
        // to overwrite on the same object. The order is argument, then saved value, then default:
        // /Port 8443 gives 8443, no /Port with a saved 9100 gives 9100, and neither gives 9075.
        Mock = arguments.Mock ?? false;
        appSettings.Port = arguments.Port ?? AppSettings?.Port ?? DefaultPort;
        appSettings.EnableSwagger = arguments.EnableSwagger ?? AppSettings?.EnableSwagger ?? false;
        appSettings.AuthUsername = arguments.PrimaryUsername ?? AppSettings?.AuthUsername;
        appSettings.AuthPassword = arguments.PrimaryPassword ?? AppSettings?.AuthPassword;
        appSettings.ReleaseResourceDelayMs = arguments.ReleaseResourceDelayMs ?? AppSettings?.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs;
        appSettings.CertificateFile = arguments.CertificateFile ?? AppSettings?.CertificateFile;
        appSettings.CertificatePassword = arguments.CertificatePassword ?? AppSettings?.CertificatePassword;
        // Must follow the two lines above, because it decides from the merged path, and it may
        // also replace the password.
        appSettings.CertificateFile = CreateSelfSignedCertIfNeeded(appSettings);
        Printer.Print(appSettings, Log.DebugWriter);
        // Port.Value cannot fail, because Port always ends up non-null above. MyHost.Run blocks
        // until the host stops, and only then does Run return 0.
        MyHost = CreateHostBuilder(args: rawArgs, port: appSettings.Port.Value, certificateFile: appSettings.CertificateFile, certificatePassword: appSettings.CertificatePassword).Build();
        MyHost.Run();
        return 0;
    }

    /// <summary>
    /// Port and delay are always resolved to non-null values. Log level, log path and credentials
    /// come from the arguments only, so a null leaves the saved value untouched in
    /// PrimaryService.Update.
    /// </summary>
    private static int Install(InstallArgs arguments, AppSettings appSettings)
    {
        string? serviceUsername = arguments.ServiceUsername;
        string? servicePassword = arguments.ServicePassword;
        var serviceLogLevel = arguments.ServiceLogLevel;
        string? serviceLogPath = arguments.ServiceLogPath;
        int? port = arguments.Port ?? appSettings.Port ?? DefaultPort;
        string? authUsername = arguments.PrimaryUsername;
        string? authPassword = arguments.PrimaryPassword;
        bool? noAuth = arguments.NoAuth;
        int? releaseResourceDelayMs = arguments.ReleaseResourceDelayMs ?? appSettings.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs;
        string? certificateFile = arguments.CertificateFile ?? appSettings.CertificateFile;
        string? certificatePassword = arguments.CertificatePassword ?? appSettings.CertificatePassword;
        PrimaryService.Install(serviceUsername, servicePassword, serviceLogLevel, serviceLogPath, port, authUsername, authPassword, noAuth, releaseResourceDelayMs, certificateFile, certificatePassword);
        return 0;
    }

    private static int Uninstall(AppSettings appSettings)
    {
        // 1000 * 60 is a 60000 ms timeout, polled every 250 ms.
        PrimaryService.Uninstall(250, 1000 * 60, port: appSettings.Port ?? DefaultPort);
        return 0;
    }

    private static int Start()
    {
        PrimaryService.Start();
        return 0;
    }

    private static int Stop()
    {
        PrimaryService.Stop();
        return 0;
    }

    /// <summary>
    /// Port and Swagger are always resolved, so the saved values are rewritten with the effective
    /// ones. With no /Port and a startup value of 9100, 9100 is written back; with neither, 9075 is
    /// written.
    /// </summary>
    private static int Update(UpdateArgs arguments, AppSettings appSettings)
    {
        int? port = arguments.Port ?? appSettings.Port ?? DefaultPort;
        bool? enableSwagger = arguments.EnableSwagger ?? appSettings.EnableSwagger ?? false;
        LogLevel? serviceLogLevel = arguments.ServiceLogLevel;
        string? serviceLogPath = arguments.ServiceLogPath;
        string? authUsername = arguments.PrimaryUsername;
        string? authPassword = arguments.PrimaryPassword;
        int? releaseResourceDelayMs = arguments.ReleaseResourceDelayMs ?? appSettings.ReleaseResourceDelayMs ?? DefaultReleaseResourceDelayMs;
        string? certificateFile = arguments.CertificateFile ?? appSettings.CertificateFile;
        string? certificatePassword = arguments.CertificatePassword ?? appSettings.CertificatePassword;
        PrimaryService.Update(port, enableSwagger, serviceLogLevel, serviceLogPath, authUsername, authPassword, releaseResourceDelayMs, certificateFile, certificatePassword);
        return 0;
    }

    private static int Reset(ResetArgs arguments, AppSettings appSettings)
    {
        // Passes the Program constants; the literal false equals DefaultEnableSwagger.
        PrimaryService.Reset(
            defaultPort: DefaultPort,
            defaultEnableSwagger: false,
            defaultServiceLogLevel: DefaultLogLevel,
            defaultServiceLogPath: DefaultLogPath,
            defaultReleaseResourceDelayMs: DefaultReleaseResourceDelayMs,
            defaultCreatePackagesPollResourceIntervalMs: DefaultCreatePackagesPollResourceIntervalMs,
            defaultCreatePackagesPollActionStatusIntervalMs: DefaultCreatePackagesPollActionStatusIntervalMs,
            defaultCreatePackagesMaxIdleTimeMs: DefaultCreatePackagesMaxIdleTimeMs,
            defaultCreatePackagesMaxJobTimeMs: DefaultCreatePackagesMaxJobTimeMs
        );
        return 0;
    }

    /// <summary>
    /// Generates a certificate when no path is set, or when the path is the default file next to
    /// the executable and that file is missing. A custom path such as D:\certs\x.pfx is returned
    /// unchanged even if it does not exist.
    /// </summary>
    private static string CreateSelfSignedCertIfNeeded(AppSettings appSettings)
    {
        string defaultCertFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"primary-service.cert.pfx");
        if (string.IsNullOrEmpty(appSettings.CertificateFile) || (!File.Exists(appSettings.CertificateFile) && appSettings.CertificateFile == defaultCertFile))
        {
            Log.Debug("no cert pfx provided, creating self signed cert");
            appSettings.CertificateFile = defaultCertFile;
            // Each generation gets a new GUID password. Any old default file is deleted first so
            // that the file and the password match.
            appSettings.CertificatePassword = Guid.NewGuid().ToString();
            if (System.IO.File.Exists(appSettings.CertificateFile))
            {
                File.Delete(appSettings.CertificateFile);
            }

            Certificate.CreateSelfSigned(appSettings.CertificateFile, null, appSettings.CertificatePassword);
            // Saving the pair means later runs find the file and skip generation.
            PrimaryService.Update(appSettings.CertificateFile, appSettings.CertificatePassword);
        }

        // The password is also left on appSettings, and the caller reads it from there.
        return appSettings.CertificateFile;
    }

    private static IHostBuilder CreateHostBuilder(string[] args, int port, string certificateFile, string certificatePassword)
    {
        return Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureAppConfiguration((_, builder) =>
            {
                // The file is named after the assembly, for example name.appsettings.json. It is
                // optional and is reloaded when changed.
                string appSettingsFile = typeof(Program).Assembly.GetName().Name + ".appsettings.json";
                builder.AddJsonFile(appSettingsFile, optional: true, reloadOnChange: true);
            })
            .ConfigureLogging(logging =>
            {
                // Removes the default providers, so only the provider added by AddLog receives
                // host logs.
                logging.ClearProviders();
                logging.AddLog();
            })
            .ConfigureServices((_, services) =>
            {
                // Registers the lifetime-event logger so the host logs when it starts, is stopping
                // and has stopped.
                services.AddHostedService<LifetimeEventsHostedServiceSample>();
            })
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<Startup>();
                // No URLs are given here; the endpoints come from the Listen calls below.
                webBuilder.UseUrls();
                webBuilder.UseKestrel(options =>
                {
                    // Two HTTPS listeners share one port: one on IPv6 loopback and one on any IPv4
                    // address. The first loads the certificate from the path and password, the
                    // second from an X509Certificate2 built from the same pair.
                    options.Listen(IPAddress.IPv6Loopback, port, listenOptions =>
                    {
                        listenOptions.UseHttps(certificateFile, certificatePassword);
                    });
                    options.Listen(IPAddress.Any, port, listenOptions =>
                    {
                        var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateFile, certificatePassword);
                        listenOptions.UseHttps(cert);
                    });
                });
            });
    }

    #endregion main
}

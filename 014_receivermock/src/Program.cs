/*
 * Entry point that loads settings and hands parsing, logging setup and help handling to the
 * garretec console-app runner. For the Run command it hosts an ASP.NET Core web service with MVC
 * controllers and a Swagger UI. Main must fill the static Args and AppSettings before calling the
 * runner, because the callbacks and RunCommand read them. The host creates Startup, which
 * registers services and then builds the request pipeline.
 */
using garretec.arg_parser;
using garretec.log;
using garretec.log.microsoft;
using garretec.system.console_app;
using garretec.system.text.json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Text.Json.Serialization;

namespace receiver_mock;

public class Program
{
    internal static string[]    Args = null!;
    internal static AppSettings AppSettings = null!;

    public static int Main(string[] args)
    {
        Args        = args;
        AppSettings = AppSettings.Load();

        // Command-line values win: the log level falls back to the translated appsettings level,
        // and the log path falls back to the appsettings path. Help is chosen by the Help command
        // or by the Help flag, whose aliases are ? and h.
        return garretec.system.console_app.Program.Main<Arguments, Program>
        (
            args:       args,
            getHelp:    a => a.Command == Command.Help || (a.Help ?? false),
            getLogLevel:a => (a.LogLevel ?? AppSettings.Translate(AppSettings.LogLevel))!,
            getLogPath: a => a.LogPath ?? AppSettings.LogPath,
            getCommand: a => a.Command?.ToString(),
            PrintHelp,
            RunCommand
        );
    }

    static void PrintHelp(TextWriter writer)
    {
        writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
        writer.WriteLine("Usage    : receiver-mock [command]");
        writer.WriteLine("Descr    : a tool to mock the renvetor labs profileunity receiver service rest api for testing purposes");
        writer.WriteLine("Commands :");
        writer.WriteLine("(none)");
        writer.WriteLine("   starts a web service on https://localhost");
        writer.WriteLine("   Usage: receiver-mock");
        writer.WriteLine("Help");
        writer.WriteLine("   Display help");
        writer.WriteLine("   Usage: receiver-mock Help");
    }

    static int RunCommand(Arguments arguments)
    {
        AppSettings?.Print(Log.DebugWriter);

        // Nothing assigns result, so a completed command always returns 0.
        long result = 0;
        switch (arguments.Command)
        {
            // Run blocks until the host shuts down. The raw arguments are passed on, so host
            // configuration also reads them as command-line settings.
            case Command.Run: CreateHostBuilder(Args ?? new string[0]).Build().Run(); break;
            case Command.Help: PrintHelp(Log.ConsoleWriter); break;
            default: throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
        }
        return (int)result;
    }

    static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureAppConfiguration((_, builder) => builder.AddJsonFile($"{typeof(Program).Assembly.GetName().Name}.appsettings.json", true, true))
            .ConfigureLogging(logging => { logging.ClearProviders(); logging.AddLog(); } )
            .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>().UseUrls("https://localhost/"));
}

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        // Endpoint routing must be off for the UseMvc call in Configure.
        // The models' strings are non-nullable in their own files but optional on the wire.
        services.AddMvc(option => { option.EnableEndpointRouting = false; option.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true; })
            .SetCompatibilityVersion(Microsoft.AspNetCore.Mvc.CompatibilityVersion.Version_3_0);

        services.AddSwaggerGen(c => 
        {
            c.SwaggerDoc("v1", new OpenApiInfo { Title = "My API", Version = "v1" });
        });

        services.AddControllers().AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new MicrosoftJsonDateFormatConverter()));
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // Outside the Development environment, HSTS headers tell browsers to keep using HTTPS.
        if (env.IsDevelopment()) { app.UseDeveloperExceptionPage(); } else { app.UseHsts(); }

        app.UseMvc();
            
        app.UseSwagger();
        app.UseSwaggerUI(c => 
        {
            c.SwaggerEndpoint("/swagger/v1/swagger.json", "My API V1");
            // An empty prefix serves the Swagger UI at the site root, reading the document
            // generated under the "v1" name.
            c.RoutePrefix = string.Empty;
        });
    }
}

/*
 * Entry point that loads settings, parses the command line through a shared console-app helper
 * and, for the Run command, hosts the mock controllers on a local HTTP port. Main stores the raw
 * arguments and settings in static fields before handing control to the helper, which receives the
 * help test, log level, log path, command name, help printer and command runner as delegates.
 * Startup then registers MVC, Swagger and JSON options and puts the request logging middleware in
 * front of MVC.
 */
using garretec.arg_parser;
using garretec.log;
using garretec.log.microsoft;
using garretec.system.console_app;
using garretec.system.text.json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.Net.Mime.MediaTypeNames;


namespace pu_mock
{
    public class Program
    {
        internal static string[] Args;
        internal static pu_mock.AppSettings AppSettings;

        public static int Main(string[] args)
        {
            // Args and AppSettings are set before the helper runs because RunCommand and the log
            // level and path delegates read them.
            Args = args;
            AppSettings = pu_mock.AppSettings.Load();

            return garretec.system.console_app.Program.Main<Arguments, Program>(args,
                a => a.Command == Command.Help || (a.Help ?? false),
                a => a.LogLevel ?? AppSettings.Translate(AppSettings.LogLevel),
                a => a.LogPath ?? AppSettings.LogPath,
                a => (a.Command as Command?)?.ToString(),
                PrintHelp,
                RunCommand);
        }

        static void PrintHelp(TextWriter writer)
        {
            writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
            writer.WriteLine("Usage    : pu-mock [command]");
            writer.WriteLine($"Descr    : a tool to mock the renvetor labs profileunity service (profileunity) rest api for testing purposes");
            writer.WriteLine($"Commands :");
            writer.WriteLine($"(none)");
            writer.WriteLine($"   starts a web service on http://localhost:9073");
            writer.WriteLine($"   the service authenticates with username 'test' and password 'correct'");
            writer.WriteLine($"   Usage: pu-mock");
            writer.WriteLine($"Help");
            writer.WriteLine($"   Display help");
            writer.WriteLine($"   Usage: pu-mock Help");
        }

        static int RunCommand(Arguments arguments)
        {
            AppSettings?.Print(Log.DebugWriter);

            int result = 0;

            // parse the command 
            switch (arguments.Command)
            {
                case Command.Run:
                    // Build().Run() blocks until the host shuts down, so the result 0 is returned
                    // only after the service stops; the full raw argument list, not the parsed
                    // one, is passed to the host builder.
                    CreateHostBuilder(Args ?? new string[] { }).Build().Run();
                    break;

                case Command.Help:
                    PrintHelp(Log.ConsoleWriter);
                    break;

                default:
                    // Reached only if the parsed Command is null or a value other than Run and
                    // Help.
                    throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
            }

            return result;
        }
        static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostContext, builder) =>
                {
                    // The assembly-named settings file is added to the host configuration and
                    // reloaded when it changes while the service runs.
                    builder.AddJsonFile($"{typeof(Program).Assembly.GetName().Name}.appsettings.json", optional: true, reloadOnChange: true);
                })
                .ConfigureLogging((logging) =>
                {
                    // Default logging providers are removed so framework log output goes only to
                    // the provider added by AddLog.
                    logging.ClearProviders();
                    logging.AddLog();
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Listens on localhost only, port 9073, plain HTTP, matching the address
                    // printed by PrintHelp.
                    webBuilder.UseStartup<Startup>().UseUrls("http://localhost:9073/");
                });

    }

    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Endpoint routing is turned off because the pipeline uses UseMvc, which requires it
            // off.
            // The models' strings are non-nullable in their own files but optional on the wire.
            services.AddMvc(option => { option.EnableEndpointRouting = false; option.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true; }).SetCompatibilityVersion(CompatibilityVersion.Version_3_0);

            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "My API", Version = "v1" });
            });

            services.AddControllers().AddJsonOptions(options =>
            {
                // place before to use custom formatter for times
                options.JsonSerializerOptions.Converters.Add(new MicrosoftJsonDateFormatConverter());
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseHsts();
            }

            // Registered before UseMvc so it wraps every controller call and sees both request and
            // response bodies.
            app.UseMiddleware<RequestResponseLoggingMiddleware>();
            app.UseMvc();

            // Enable middleware to serve generated Swagger as a JSON endpoint.
            app.UseSwagger();

            // Enable middleware to serve swagger-ui (HTML, JS, CSS, etc.),
            // specifying the Swagger JSON endpoint.
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "My API V1");
                // An empty RoutePrefix serves the Swagger UI at the site root; requests reach
                // Swagger only when MVC routing has not handled them.
                c.RoutePrefix = string.Empty;
            });
        }
    }
}

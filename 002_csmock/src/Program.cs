/*
 * Loads settings, then hands the console-app helper delegates that choose help, log level, log
 * path and the command to run. A LogLevel or LogPath from the command line wins over the JSON
 * settings. The Run command starts a generic host on localhost port 9072 using Startup, with the
 * library's logging in place of the default providers. Args and appSettings are static so the
 * callbacks can reach them.
 */
using System;
using System.IO;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Reflection;
using garretec.log;
using garretec.log.microsoft;

namespace cs_mock
{
	enum Command { Run, Help }

	public class Program
	{
		internal static string[] Args;
		internal static AppSettings appSettings;

		public static int Main(string[] args)
		{
			Program.Args = args;
			// Must run before the helper, since the log-level and log-path delegates read it.
			appSettings = AppSettings.Load();
			bool IsHelp(Arguments a) => a.Command == Command.Help || a.Help == true;

			// Example: with no /LogLevel argument and a Default of "Warning" in settings, the
			// level is Translate("Warning").
			return garretec.system.console_app.Program.Main<Arguments, Program>
			(
				args: args,
				getHelp: IsHelp,
				getLogLevel: a => a.LogLevel ?? AppSettings.Translate(appSettings.LogLevel),
				getLogPath: a => a.LogPath ?? appSettings.LogPath,
				getCommand: a => a.Command?.ToString(),
				printHelp: PrintHelp,
				runCommand: RunCommand
			);
		}

		static void PrintHelp(TextWriter writer)
		{
			writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
			writer.WriteLine("Usage    : cs-mock [command] [/LogPath <path>] [/LogLevel <level>]");
			writer.WriteLine("Descr    : a tool to mock the lwlcontainerservice rest api for testing purposes");

			writer.WriteLine("Commands :");

			writer.WriteLine("(none)");
			writer.WriteLine("   starts a web service on http://localhost:9072");
			writer.WriteLine("   Usage: cs-mock");

			writer.WriteLine("Help");
			writer.WriteLine("   Display help");
			writer.WriteLine("   Usage: cs-mock Help");
		}

		static int RunCommand(Arguments arguments)
		{
			appSettings?.Print(Log.DebugWriter);

			int success = 0;

			switch (arguments.Command)
			{
				// Run blocks until the host shuts down, so success is returned only afterwards.
				case Command.Run: CreateHostBuilder(Args ?? new string[] { }).Build().Run(); break;
				case Command.Help: PrintHelp(Log.ConsoleWriter); break;
				// Command is nullable, so a null value also lands here.
				default: throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
			}

			return success;
		}

		static IHostBuilder CreateHostBuilder(string[] args) =>
			Host.CreateDefaultBuilder(args)
				.ConfigureAppConfiguration((hostContext, builder) =>
				{
					// Optional, and reloaded when the file changes.
					builder.AddJsonFile(typeof(Program).Assembly.GetName().Name + ".appsettings.json", optional: true, reloadOnChange: true);
				})
				.ConfigureLogging(logging =>
				{
					// remove default logging infrastructure.
					logging.ClearProviders();

					// NOTE: this will hook the microsoft extension logging method addLogger to the lw-dotnet-tools
					// method that is consistent with the rest of the tools.
					logging.AddLog();
				})
				.ConfigureWebHostDefaults(webBuilder =>
				{
					webBuilder.UseStartup<Startup>().UseUrls("http://localhost:9072/");
				});
	}
}

/*
 * Reads the log path and default log level from two optional JSON files in the application's base
 * directory and translates a Microsoft log-level name into the logging library's level. For each
 * key the assembly-named file wins over appsettings.json, and a key set in neither stays null.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using LwLog = garretec.log.LogLevel;

namespace cs_mock
{
	class AppSettings
	{
		public string LogPath    { get; set; }
		public string LogLevel   { get; set; }

		public static AppSettings Load()
		{
			var config = new ConfigurationBuilder()
				.SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
				.AddJsonFile("appsettings.json", optional: true)
				.Build();

			// Read first in each fallback below, so it overrides appsettings.json: if that file
			// sets Debug and this one sets Warning, the result is Warning.
			var localConfig = new ConfigurationBuilder()
				.SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
				.AddJsonFile(typeof(AppSettings).Assembly.GetName().Name + ".appsettings.json", optional: true)
				.Build();

			// Null when neither file sets it; the console app's default log folder applies.
			var logPath = localConfig["Logging:LogPath"]
				?? config["Logging:LogPath"];

			var logLevel = localConfig["Logging:LogLevel:Default"]
				?? config["Logging:LogLevel:Default"];

			return new AppSettings()
			{
				LogPath = logPath,
				LogLevel = logLevel
			};
		}

		public void Print(TextWriter writer)
		{
			garretec.system.reflection.Printer.Print(this, writer);
		}

		/// <summary>
		/// translate microsoft log-levels to the log-levels used in lw-dotnet-tools
		/// </summary>
		public static LwLog Translate(string logLevel)
		{
			// Parsing ignores case, so "information" becomes Information and then Info; a null or
			// unparseable name falls back to None and so to Off.
			var msLogLevel = Enum.TryParse(typeof(Microsoft.Extensions.Logging.LogLevel), logLevel, true, out object result)
				? (Microsoft.Extensions.Logging.LogLevel)result
				: Microsoft.Extensions.Logging.LogLevel.None;

			// A numeric string such as "42" parses to an unnamed value and reaches the throwing
			// arm.
			return msLogLevel switch
			{
				Microsoft.Extensions.Logging.LogLevel.None => garretec.log.LogLevel.Off,
				Microsoft.Extensions.Logging.LogLevel.Trace => garretec.log.LogLevel.Debug,
				Microsoft.Extensions.Logging.LogLevel.Debug => garretec.log.LogLevel.Debug,
				Microsoft.Extensions.Logging.LogLevel.Information => garretec.log.LogLevel.Info,
				Microsoft.Extensions.Logging.LogLevel.Warning => garretec.log.LogLevel.Warning,
				Microsoft.Extensions.Logging.LogLevel.Error => garretec.log.LogLevel.Error,
				Microsoft.Extensions.Logging.LogLevel.Critical => garretec.log.LogLevel.Off,
				_ => throw new ArgumentException($"unexpected msLogLevel '{msLogLevel}'")
			};
		}
	}
}

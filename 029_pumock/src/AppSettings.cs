/*
 * Reads logging settings from two optional JSON files beside the executable and maps a Microsoft
 * logging level name onto the garretec log levels. Program calls Load once at startup, then uses
 * LogPath and the result of Translate(LogLevel) only where the command line gives no value of its
 * own.
 */
using garretec.log;
using garretec.system.console_app;
using garretec.system.reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.IO;


namespace pu_mock
{
    internal class AppSettings
    {
        public string LogPath { get; set; }

        public string LogLevel {get;set;}

        public static AppSettings Load()
        {
            IConfigurationRoot _sysIConfigurationRoot = new ConfigurationBuilder().SetBasePath(AppDomain.CurrentDomain.BaseDirectory).AddJsonFile("appsettings.json", optional: true).Build();
            // The file named after this assembly is consulted first for each key, so a value there
            // overrides the same key in appsettings.json; both files are optional, so a missing
            // file just yields null.
            IConfigurationRoot _iConfigurationRoot = new ConfigurationBuilder().SetBasePath(AppDomain.CurrentDomain.BaseDirectory).AddJsonFile(typeof(AppSettings).Assembly.GetName().Name + ".appsettings.json", optional: true).Build();

            // Stays null when neither file sets it; the console app's default log folder applies.
            string logPath = _iConfigurationRoot["Logging:LogPath"] ?? _sysIConfigurationRoot["Logging:LogPath"];
            string logLevel = _iConfigurationRoot["Logging:LogLevel:Default"] ?? _sysIConfigurationRoot["Logging:LogLevel:Default"];

            return new AppSettings
            {
                LogPath = logPath,
                LogLevel = logLevel
            };
        }

        public void Print(TextWriter writer)
        {
            Printer.Print(this, writer);
        }

        public static garretec.log.LogLevel Translate(string logLevel)
        {
            // Parsing ignores case and also accepts numbers: "information" and "2" both give
            // Information and so Info, while null or unparseable text falls back to None and ends
            // as FatalErrorX.
            Microsoft.Extensions.Logging.LogLevel msLogLevel = Enum.TryParse(typeof(Microsoft.Extensions.Logging.LogLevel), logLevel, true, out object objMsLogLevel) ? (Microsoft.Extensions.Logging.LogLevel)objMsLogLevel : Microsoft.Extensions.Logging.LogLevel.None;

            garretec.log.LogLevel logLevelValue;

            switch (msLogLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.None:           logLevelValue = garretec.log.LogLevel.FatalErrorX; break;
                case Microsoft.Extensions.Logging.LogLevel.Trace:          logLevelValue = garretec.log.LogLevel.Debug; break;
                case Microsoft.Extensions.Logging.LogLevel.Debug:          logLevelValue = garretec.log.LogLevel.Debug; break;
                case Microsoft.Extensions.Logging.LogLevel.Information:    logLevelValue = garretec.log.LogLevel.Info; break;
                case Microsoft.Extensions.Logging.LogLevel.Warning:        logLevelValue = garretec.log.LogLevel.Warning; break;
                case Microsoft.Extensions.Logging.LogLevel.Error:          logLevelValue = garretec.log.LogLevel.Error; break;
                case Microsoft.Extensions.Logging.LogLevel.Critical:       logLevelValue = garretec.log.LogLevel.FatalErrorX; break;
                // Reached only for a numeric string outside the defined values, for example "9",
                // which Enum.TryParse accepts as an undefined member.
                default: throw new ArgumentException($"unexpected msLogLevel '{msLogLevel}'");
            }

            return logLevelValue;
        }
    }
}

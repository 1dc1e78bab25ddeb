/*
 * Static file logger for the read-shadow client. Initialize must run before any write: it reads
 * the log path and level from the config file, falls back to application settings, builds a
 * timestamped file name, creates the directory and an empty file, then writes a header. Each Write
 * method passes through WriteMessage, which drops messages below the configured level and echoes
 * the rest to the console before appending them to the file named by _logFile.
 */
using BrisaTec.ProfileUnity.Client.ReadShadow.Properties;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace BrisaTec.ProfileUnity.Client.ReadShadow
{
    /// <summary>
    /// Writes to a log file in the configured log path, or in %TEMP%\ProfileUnity if none is set
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Full path chosen by Initialize; every WriteMessage appends to it.
        /// </summary>
        private static string _logFile;

        /// <summary>
        /// Threshold level name, parsed again on each write by MeetsLogLevel.
        /// </summary>
        private static string LogLevel { get; set; }

        /// <summary>
        /// Calculates an absolute, unique file name for logging
        /// </summary>
        private static string LogFileNameAndPathCalculated(string logPath)
        {
            var now = DateTime.Now;

            // Non-alphanumeric characters are stripped from the domain and machine names, so
            // "MY-DOM" becomes "MYDOM". The time part goes down to milliseconds, which makes names
            // distinct between calls at least a millisecond apart.
            var result = string.Format("readshadow_{0}_{1}_{2}_{3}.log",
                    System.Text.RegularExpressions.Regex.Replace(Environment.UserDomainName, "[^A-Za-z0-9]+", ""),
                    System.Text.RegularExpressions.Regex.Replace(Environment.MachineName, "[^A-Za-z0-9]+", ""),
                    now.ToString("yyyyMMdd"),
                    now.ToString("HHmmssfff"));

            if (!result.EndsWith(".log"))
            {
                result += ".log";
            }
            
            // An empty path falls back to %TEMP%\ProfileUnity; otherwise the configured path is
            // trimmed.
            return Path.Combine(string.IsNullOrEmpty(logPath) ? Path.Combine(Path.GetTempPath(), @"ProfileUnity") : logPath.Trim(), result);
        }

        public static void Initialize()
        {
            var man = new ConfigFileManager();
            var config = man.Load();

            // The config may be null, and missing values stay null so that the settings fallbacks
            // below apply.
            var logpath = config?.LogPath;
            var loglevel = config?.LogLevel;

            if (string.IsNullOrEmpty(logpath))
            {
                logpath = Settings.Default.LogPath;
            }
            if (string.IsNullOrEmpty(loglevel))
            {
                loglevel = Settings.Default.LogLevel;
            }

            // Expands tokens such as %TEMP% or %USERPROFILE% in the path.
            logpath = Environment.ExpandEnvironmentVariables(logpath);
            LogLevel = loglevel;
            _logFile = LogFileNameAndPathCalculated(logpath);

            //If the file already exists, try again
            if (File.Exists(_logFile))
            {
                //yield execution to give time to create a new dir/file
                Thread.Sleep(10);
                // The retry re-reads the config and builds a new timestamp, so after the 10 ms
                // pause it normally gets a different file name.
                Initialize();
                return;
            }

            var dir = Path.GetDirectoryName(_logFile) ?? @"";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Creates or empties the file before the header is appended.
            File.WriteAllText(_logFile, @"");

            LogHeader();
        }

        /// <summary>
        /// Writes a DEBUG Message
        /// </summary>
        public static void WriteDebug(string message)
        {
            WriteMessage(message, LogLevelType.Debug);
        }

        /// <summary>
        /// Writes a WARNING Message
        /// </summary>
        public static void WriteWarning(string message)
        {
            WriteMessage(message, LogLevelType.Warning);
        }

        /// <summary>
        /// Writes a INFO Message
        /// </summary>
        public static void WriteInfo(string message)
        {
            WriteMessage(message, LogLevelType.Info);
        }

        /// <summary>
        /// Writes a FATAL Message
        /// </summary>
        public static void WriteFatal(string message)
        {
            WriteMessage(message, LogLevelType.Fatal);
        }

        /// <summary>
        /// Writes a FATAL Message
        /// </summary>
        public static void WriteFatal(Exception exception)
        {
            // Writes three separate lines, each with its own timestamp and level check.
            WriteMessage(exception.GetType().Name, LogLevelType.Fatal);
            WriteMessage(exception.Message, LogLevelType.Fatal);
            WriteMessage(exception.StackTrace, LogLevelType.Fatal);
        }

        private static bool MeetsLogLevel(LogLevelType logLevel)
        {
            // Levels compare by enum order (Debug 0 to Fatal 3). With threshold "Warning" (2),
            // Info (1) is dropped and Fatal (3) is kept.
            var currentLevel = (int) logLevel;

            LogLevelType thresholdLogLevel;
            try
            {
                // Enum.Parse is case-sensitive here, so "warning" fails and falls back to Debug,
                // which logs everything.
                thresholdLogLevel = (LogLevelType)Enum.Parse(typeof(LogLevelType), LogLevel);
            }
            catch
            {
                thresholdLogLevel = LogLevelType.Debug;
            }
            
            var thresholdLevel = (int)thresholdLogLevel;

            return (currentLevel >= thresholdLevel);
        }

        /// <summary>
        /// Writes the actual log message to the file.
        /// </summary>
        private static void WriteMessage(string message, LogLevelType logLevel)
        {
            if (!MeetsLogLevel(logLevel))
            {
                return;
            }

            var now = DateTime.Now;
            
            // Produces lines like "2000-01-01 12:00:00.000 [1] INFO - text".
            var fullMessage = string.Format("{0} [{1}] {2} - {3}",now.ToString(@"yyyy-MM-dd HH:mm:ss.fff"),Thread.CurrentThread.ManagedThreadId,logLevel.ToString().ToUpper(),message);

            //for debugging purposes you can use it
            Console.WriteLine(fullMessage);
            
            // Each call opens, appends to and closes the file, ending the line with CRLF.
            File.AppendAllText(_logFile, fullMessage + "\r\n");
        }

        private static void LogHeader()
        {
            // The header goes through WriteInfo, so a Warning or Fatal threshold suppresses it.
            WriteInfo(@"********************************************************************");
            WriteInfo(@"********************************************************************");
            WriteInfo(@"Log Header");
            WriteInfo(@"Date:".PadRight(10, ' ') + @" " + DateTime.Now.ToString(CultureInfo.InvariantCulture));
            WriteInfo(@"User:".PadRight(10, ' ') + @" " + Environment.UserName);
            WriteInfo(@"Domain:".PadRight(10, ' ') + @" " + Environment.UserDomainName);
            WriteInfo(@"Machine:".PadRight(10, ' ') + @" " + Environment.MachineName);

            // Off Windows the question is whether the process runs as root.
            var hasAdmin = OperatingSystem.IsWindows() ? new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) : Environment.IsPrivilegedProcess;
            WriteInfo(string.Format("{0} {1}","UAC+Admin:".PadRight(10, ' '),hasAdmin));

            // The executing assembly needs an AssemblyInformationalVersionAttribute, because First
            // throws when none is found.
            var infoVersion = Assembly.GetExecutingAssembly().GetCustomAttributes(true).OfType<AssemblyInformationalVersionAttribute>().First().InformationalVersion;

            WriteInfo(@"Version:".PadRight(10, ' ') + @" " + infoVersion);
        }

        /// <summary>
        /// Member order defines severity, and MeetsLogLevel relies on it, so new levels must be
        /// placed by rank.
        /// </summary>
        private enum LogLevelType
        {
            Debug,
            Info,
            Warning,
            Fatal
        }
    }
}

/*
 * Watches the application's exe config file and, when it changes, reads the root logger level from
 * the file's XML and applies it to the log4net hierarchy at runtime. The constructor sets up the
 * watcher only if the config file exists. The Changed handler uses _lastChange to skip events that
 * arrive within five seconds of the last applied one, and ParseLevel turns the level text into a
 * Level through the first log4net repository's level map.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace VirtFsService.Util
{
    public class ConfigMonitor
    {
        private readonly FileSystemWatcher _watcher;
        /// <summary>
        /// Starts at MinValue so the first change event always passes the five-second check.
        /// </summary>
        private DateTime _lastChange;
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ConfigMonitor()
        {
            _lastChange = DateTime.MinValue;
            string configPath =
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            if (File.Exists(configPath))
            {
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(configPath), Path.GetFileName(configPath))
                {
                    EnableRaisingEvents = true
                };
                _watcher.Changed += watcher_Changed;
            }
        }

        public static Level ParseLevel(string level)
        {
            ILoggerRepository repository = LoggerManager.GetAllRepositories().FirstOrDefault();
            if (repository == null)
            {
                throw new Exception("No logging repositories defined");
            }
            // An unknown level name yields null here, which is turned into an exception so callers
            // only ever get a real Level.
            Level levelValue = repository.LevelMap[level];
            if (levelValue == null)
            {
                throw new Exception("Invalid logging level specified");
            }
            return levelValue;
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                Logger.Info("Configuration file changed. Updating log level.");
                // Debounce: if an event applies at 10:00:00, a second event at 10:00:03 is only
                // logged, and one at 10:00:06 applies the file again.
                if ((DateTime.Now - _lastChange).TotalSeconds > 5)
                {
                    // Takes the value attribute of the first level element under any root element;
                    // if there is none, First throws and the outer catch logs it.
                    string level = System.Xml.Linq.XElement.Load(
                        ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath)
                        .Descendants("root").Descendants("level")
                        .Select((System.Xml.Linq.XElement aps) => aps.Attribute("value")?.Value).First();

                    try
                    {
                        // Setting Root.Level and then raising ConfigurationChanged lets log4net
                        // listeners see the new level.
                        Level mylevel = ParseLevel(level);
                        ((Hierarchy)LogManager.GetRepository()).Root.Level = mylevel;
                        ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
                        Logger.Info($"Updated log level to be: {level} based on configuration change.");
                    }
                    catch
                    {
                        Logger.Error($"Unable to update log level. Please check that you have entered a valid value. Value entered: {level}.");
                    }

                    // This is set even when parsing failed, so a corrected file saved within five
                    // seconds is ignored.
                    _lastChange = DateTime.Now;
                }
                else
                {
                    Logger.Info("Log configuration has been updated already based on change.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error when handling configuration file change. Error: {ex}");
            }
        }
    }
}

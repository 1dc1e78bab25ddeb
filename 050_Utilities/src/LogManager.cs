using System;
using System.IO;
using Utilities.Interfaces;

namespace Utilities
{
    /// <summary>
    /// Writes each line, stamped and with its level, to the log file and (unless turned off) to the
    /// console; lines below the level ("Debug", "Info", "Warning", "Error") are dropped.
    /// </summary>
    public class LogManager : ILogManager
    {
        private enum Level { Debug, Info, Warning, Error }

        private readonly Level _level;
        private readonly string _file;
        private readonly bool _showConsole;
        private readonly object _lock = new object();

        public LogManager(string level, string file, bool showConsole, bool append)
        {
            _level = Enum.TryParse(level, true, out Level parsed) ? parsed : Level.Info;
            _file = file;
            _showConsole = showConsole;
            var dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (!append) File.WriteAllText(file, string.Empty);
        }

        public void WriteDebug(string message) => Write(Level.Debug, message);
        public void WriteInfo(string message) => Write(Level.Info, message);
        public void WriteWarning(string message) => Write(Level.Warning, message);
        public void WriteError(string message) => Write(Level.Error, message);

        private void Write(Level level, string message)
        {
            if (level < _level) return;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{level.ToString().ToUpperInvariant()}\t{message}";
            lock (_lock)
            {
                File.AppendAllText(_file, line + Environment.NewLine);
                if (_showConsole) Console.WriteLine(line);
            }
        }
    }
}

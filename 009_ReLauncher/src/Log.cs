using System;

namespace ReLauncher
{
    /// <summary>
    /// One LogWriter entry: its text and when it was logged.
    /// </summary>
    public class Log
    {
        public Log(string message)
        {
            var now = DateTime.Now;
            Message = message;
            LogDate = now.ToString("yyyy-MM-dd");
            LogTime = now.ToString("HH:mm:ss.fff");
        }

        public string Message { get; }

        /// <summary>Day of the entry; LogWriter puts it in front of the log file's name.</summary>
        public string LogDate { get; }

        public string LogTime { get; }
    }
}

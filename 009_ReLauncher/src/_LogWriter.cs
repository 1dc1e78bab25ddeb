/*
 * Appends timestamped messages to text files in a folder under the temp path. Callers reach the
 * single instance through Instance, which also creates the queue on first use. Every write method
 * funnels into WriteToLog, which queues the entry under a lock on that queue and then drains it
 * through FlushLog. With queueSize at zero, each call flushes at once and leaves the queue empty.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ReLauncher
{
    public class LogWriter
    {
        /// <summary>
        /// Fixed once per run from UTC time. FlushLog puts each entry's LogDate in front of it, so
        /// entries whose LogDate differs go to different files.
        /// </summary>
        private static String logFile = DateTime.UtcNow.ToString("yyyy_MM_dd_HH_mm_ss") + "_Relauncher.txt";
        private static int maxLogAge = 10;
        private static int queueSize = 0; // write each entry to log when it is logged.
        private String logDir = Path.Combine(Path.GetTempPath(), "ProfileUnity") + Path.DirectorySeparatorChar;
        private static Queue<Log> logQueue;
        private static DateTime LastFlushed = DateTime.Now;


        /// <summary>
        /// Instance must be read before any write, because it is what creates logQueue, which
        /// WriteToLog locks on.
        /// </summary>
        private static LogWriter instance = null;
        private LogWriter()
        {
        }

        public static LogWriter Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LogWriter();
                    logQueue = new Queue<Log>();
                }
                return instance;
            }
        }

        public void Debug(String message)
        {
            WriteToLog(message);
        }

        public void WriteDebug(String message)
        {
            WriteToLog(message);
        }

        public void WriteError(String message)
        {
            WriteToLog(message);
        }

        public void WriteError(Exception e)
        {
            WriteToLog($"{e}"); // execute ToString() method on the exception. The default exception message does include the file name, method and line that caused the problem.
        }

        // writes to the log file.
        public void WriteToLog(String message)
        {
            lock (logQueue)
            {
                Log log = new Log(message);
                logQueue.Enqueue(log);
                // After Enqueue, Count is at least one and queueSize is zero, so the first test
                // always holds and DoPeriodicFlush is never evaluated. The ten-second check only
                // matters if queueSize is raised.
                if (logQueue.Count >= queueSize || DoPeriodicFlush())
                {
                    FlushLog();
                }
            }
        }

        private bool DoPeriodicFlush()
        {
            TimeSpan logAge = DateTime.Now - LastFlushed;
            if (logAge.TotalSeconds >= maxLogAge)
            {
                LastFlushed = DateTime.Now;
                return true;
            }
            return false;
        }

        private void FlushLog()
        {
            // Creating the folder on each flush lets logging go on if the folder is removed;
            // CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(logDir);
            while (logQueue.Count > 0)
            {
                Log entry = logQueue.Dequeue();
                // The file is reopened per entry in append mode.
                using (FileStream fs = File.Open(logDir + entry.LogDate + "_" + logFile, FileMode.Append, FileAccess.Write))
                using (StreamWriter log = new StreamWriter(fs))
                {
                    log.WriteLine($"{entry.LogTime}\t{entry.Message}");
                }
            }
        }
    }
}

using System.IO;

namespace garretec.log;

/// <summary>
/// One implementation is meant to back the static Log facade; its members mirror that facade one
/// for one.
/// </summary>
public interface ILog
{
    #region Forms

    LogLevel LogLevel { get; set; }

    string? LogPath { get; set; }

    string? LogSubName { get; set; }

    string? LogPrefix { get; set; }
    string? LogName { get; }

    TextWriter LogWriter { get; set; }
    TextWriter ConsoleWriter { get; set; }
    TextWriter DebugWriter { get; set; }
    TextWriter InfoWriter { get; set; }
    TextWriter WarnWriter { get; set; }
    TextWriter ErrorWriter { get; set; }
    TextWriter FatalWriter { get; set; }
    TextWriter AlwaysWriter { get; set; }

    #endregion

    #region Functions

    /// <summary>
    ///     Closes the current log file for all log levels. Opens a new file and copies the content.
    ///     Then Appends all further Log entries to the new file.
    ///     To be called when either StdOut or LogFile is close to 500MB
    /// </summary>
    void SwitchToNewLogFile();

    /// <summary>
    ///     Closes the current log for all log levels.
    ///     Then Appends all further Log entries to the a new file.
    ///     To be called when either StdOut or LogFile are close to 500MB
    /// </summary>
    void RollToNewLogFile();

    void Flush();
    void Console(string msg);
    void ConsoleWrite(string msg);
    void Debug(string msg);
    void DebugWrite(string msg);
    void Info(string msg);
    void Warn(string msg);
    void Error(string msg);
    void Fatal(string msg);
    void Always(string msg);
    /// <summary>
    /// The default of 2 here differs from the 3 in SimpleLog; a call made through this interface
    /// uses 2.
    /// </summary>
    void Method(string msg, int frameIndex = 2);
    void MethodParams(params object[] values);
    void Params(params object[] values);

    #endregion
}

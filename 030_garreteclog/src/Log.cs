/*
 * Exposes a process-wide static facade over the single ILog held in Logger, which starts as a
 * SimpleLog and can be replaced by assigning the field. The properties pass straight through to
 * Logger. Each logging, flush and file call runs inside a lock on the current Logger object, so
 * calls made through this class from different threads are serialized. File changes (roll, switch)
 * and ordinary writes take that same lock, so a roll cannot interleave with a write issued here.
 */
namespace garretec.log;

public static class Log
{
    /// <summary>
    /// Public and mutable. The lock helpers lock whatever object this field holds at call time, so
    /// swapping it changes which object callers synchronize on.
    /// </summary>
    public static ILog Logger = new SimpleLog();

    #region props

    public static LogLevel LogLevel
    {
        get => Logger.LogLevel;
        set => Logger.LogLevel = value;
    }

    public static string LogPath
    {
        get => Logger.LogPath;
        set => Logger.LogPath = value;
    }

    public static string LogSubName
    {
        get => Logger.LogSubName;
        set => Logger.LogSubName = value;
    }

    public static string LogPrefix
    {
        get => Logger.LogPrefix;
        set => Logger.LogPrefix = value;
    }

    public static string LogName => Logger.LogName;

    public static TextWriter LogWriter
    {
        get => Logger.LogWriter;
        set => Logger.LogWriter = value;
    }

    public static TextWriter ConsoleWriter
    {
        get => Logger.ConsoleWriter;
        set => Logger.ConsoleWriter = value;
    }

    public static TextWriter DebugWriter
    {
        get => Logger.DebugWriter;
        set => Logger.DebugWriter = value;
    }

    public static TextWriter InfoWriter
    {
        get => Logger.InfoWriter;
        set => Logger.InfoWriter = value;
    }

    public static TextWriter WarnWriter
    {
        get => Logger.WarnWriter;
        set => Logger.WarnWriter = value;
    }

    public static TextWriter ErrorWriter
    {
        get => Logger.ErrorWriter;
        set => Logger.ErrorWriter = value;
    }

    public static TextWriter FatalWriter
    {
        get => Logger.FatalWriter;
        set => Logger.FatalWriter = value;
    }

    public static TextWriter AlwaysWriter
    {
        get => Logger.AlwaysWriter;
        set => Logger.AlwaysWriter = value;
    }

    #endregion

    #region locked

    /// <summary>
    /// Takes the same lock as LockToUseLogFile. The two names separate file-replacing calls from
    /// writes, but they give no different exclusion.
    /// </summary>
    private static void LockToChangeLogFile(Action action)
    {
        lock (Logger)
        action();
    }

    private static void LockToUseLogFile(Action action)
    {
        lock (Logger)
        action();
    }

    #endregion

    #region added functions

    /// <summary>
    /// Runs under the shared lock, so no facade write reaches the old writers while SimpleLog
    /// replaces or disposes them.
    /// </summary>
    public static void RollToNewLogFile()
    {
        LockToChangeLogFile(() => Logger.RollToNewLogFile());
    }

    public static void SwitchToNewLogFile()
    {
        LockToChangeLogFile(() => Logger.SwitchToNewLogFile());
    }

    public static void Flush()
    {
        LockToUseLogFile(() => Logger.Flush());
    }

    public static void Console(string msg)
    {
        LockToUseLogFile(() => Logger.Console(msg));
    }

    public static void ConsoleWrite(string msg)
    {
        LockToUseLogFile(() => Logger.ConsoleWrite(msg));
    }

    public static void Debug(string msg)
    {
        LockToUseLogFile(() => Logger.Debug(msg));
    }

    public static void DebugWrite(string msg)
    {
        LockToUseLogFile(() => Logger.DebugWrite(msg));
    }

    public static void Info(string msg)
    {
        LockToUseLogFile(() => Logger.Info(msg));
    }

    public static void Warn(string msg)
    {
        LockToUseLogFile(() => Logger.Warn(msg));
    }

    public static void Error(string msg)
    {
        LockToUseLogFile(() => Logger.Error(msg));
    }

    public static void Fatal(string msg)
    {
        LockToUseLogFile(() => Logger.Fatal(msg));
    }

    public static void Always(string msg)
    {
        LockToUseLogFile(() => Logger.Always(msg));
    }

    /// <summary>
    /// The index is passed on unchanged, and SimpleLog.Method counts it from its own frame. Because
    /// of that, this wrapper's lambda and the lock helper sit on the stack between that frame and
    /// the caller.
    /// </summary>
    public static void Method(string msg, int frameIndex = 3)
    {
        LockToUseLogFile(() => Logger.Method(msg, frameIndex));
    }

    /// <summary>
    ///     Returns a redacted placeholder that reveals only the length of a
    ///     sensitive value (e.g. a cookie header containing JWT tokens). Never
    ///     includes any characters from the value.
    /// </summary>
    public static string Redact(string? value)
    {
        // Needs no lock, since no logger state is read. Null and "" both give "<empty>", and a
        // 12-character token gives "<redacted, 12 chars>".
        return string.IsNullOrEmpty(value) ? "<empty>" : $"<redacted, {value!.Length} chars>";
    }

    public static void MethodParams(params object[] values)
    {
        LockToUseLogFile(() => Logger.MethodParams(values));
    }

    public static void Params(params object[] values)
    {
        LockToUseLogFile(() => Logger.Params(values));
    }

    #endregion
}

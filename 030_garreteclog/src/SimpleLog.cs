/*
 * Writes leveled log text to standard error and, once a log folder is set, also to a timestamped
 * file in it. Every public write funnels into Write, which filters by LogLevel, stamps the message
 * with Format and sends it through LogWriter, a LoggingTextWriter that copies each entry to both
 * targets. The per-level writers wrap that same LogWriter, so they are rebuilt whenever it is
 * replaced. Setting LogPath, RollToNewLogFile and SwitchToNewLogFile clear the cached LogName so
 * that CreateLogStream opens a fresh file. _locker guards stream creation and each write.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace garretec.log;

public class SimpleLog : ILog
{
    /// <summary>
    /// Cached result of LogName. It is set to null whenever the next file should be named from the
    /// current time.
    /// </summary>
    private string? _logName;
    private string? _logPath;

    /// <summary>
    /// The single open file stream. CreateLogStream disposes it before opening the next one, so at
    /// most one file is held open.
    /// </summary>
    private StreamWriter? _logStream;
    private readonly object _locker = new();

    #region Constructors

    public SimpleLog()
    {
        // Until a caller lowers it, only Fatal, Console and Always messages pass.
        LogLevel = LogLevel.Fatal;

        // LogPath is still null here, so LogName is null and CreateLogStream returns null, which
        // sends output to standard error only.
        LogWriter = new LoggingTextWriter(CreateLogStream(LogName), System.Console.Error);
        ConsoleWriter = new LeveledTextWriter(LogLevel.Console, LogWriter, Format);
        DebugWriter = new LeveledTextWriter(LogLevel.Debug, LogWriter, Format);
        InfoWriter = new LeveledTextWriter(LogLevel.Info, LogWriter, Format);
        WarnWriter = new LeveledTextWriter(LogLevel.Warn, LogWriter, Format);
        ErrorWriter = new LeveledTextWriter(LogLevel.Error, LogWriter, Format);
        FatalWriter = new LeveledTextWriter(LogLevel.Fatal, LogWriter, Format);
        AlwaysWriter = new LeveledTextWriter(LogLevel.Always, LogWriter, Format);
    }

    #endregion

    #region ILog

    public LogLevel LogLevel { get; set; }

    public string? LogPath
    {
        get => _logPath;
        set
        {
            // Assigning the current value again keeps the open file instead of starting a new one.
            if (value == _logPath) return;

            lock (_locker)
            {
                // Clearing the cached name makes LogName below build a name under the new path
                // with a fresh timestamp.
                _logName = null;
                _logPath = value;

                // Pending text is pushed out before CreateLogStream disposes the stream behind the
                // current LogWriter.
                LogWriter.Flush();
                ConsoleWriter.Flush();
                DebugWriter.Flush();
                InfoWriter.Flush();
                WarnWriter.Flush();
                ErrorWriter.Flush();
                FatalWriter.Flush();
                AlwaysWriter.Flush();

                LogWriter = new LoggingTextWriter(CreateLogStream(LogName), System.Console.Error);
                ConsoleWriter = new LeveledTextWriter(LogLevel.Console, LogWriter, Format);
                DebugWriter = new LeveledTextWriter(LogLevel.Debug, LogWriter, Format);
                InfoWriter = new LeveledTextWriter(LogLevel.Info, LogWriter, Format);
                WarnWriter = new LeveledTextWriter(LogLevel.Warn, LogWriter, Format);
                ErrorWriter = new LeveledTextWriter(LogLevel.Error, LogWriter, Format);
                FatalWriter = new LeveledTextWriter(LogLevel.Fatal, LogWriter, Format);
                AlwaysWriter = new LeveledTextWriter(LogLevel.Always, LogWriter, Format);
            }
        }
    }

    public void SwitchToNewLogFile()
    {
        var previousLogName = _logName;
        _logName = null;

        // Only LogWriter's disposal closes the file, because the per-level writers don't override
        // Dispose.
        LogWriter.Dispose();
        ConsoleWriter.Dispose();
        DebugWriter.Dispose();
        InfoWriter.Dispose();
        WarnWriter.Dispose();
        ErrorWriter.Dispose();
        FatalWriter.Dispose();
        AlwaysWriter.Dispose();

        var newLogName = LogName;
        // With no LogPath the new name is null and nothing is copied. A missing old file is
        // likewise skipped.
        if (previousLogName != null && newLogName != null && File.Exists(previousLogName))
        {
            // Copying and then deleting moves the whole old log into the new file, overwriting any
            // file already there.
            File.Copy(previousLogName, newLogName, true);
            File.Delete(previousLogName);
        }

        // Append mode keeps the copied content and adds new entries after it.
        LogWriter = new LoggingTextWriter(CreateLogStream(newLogName, true), System.Console.Error);
        ConsoleWriter = new LeveledTextWriter(LogLevel.Console, LogWriter, Format);
        DebugWriter = new LeveledTextWriter(LogLevel.Debug, LogWriter, Format);
        InfoWriter = new LeveledTextWriter(LogLevel.Info, LogWriter, Format);
        WarnWriter = new LeveledTextWriter(LogLevel.Warn, LogWriter, Format);
        ErrorWriter = new LeveledTextWriter(LogLevel.Error, LogWriter, Format);
        FatalWriter = new LeveledTextWriter(LogLevel.Fatal, LogWriter, Format);
        AlwaysWriter = new LeveledTextWriter(LogLevel.Always, LogWriter, Format);
    }

    public void RollToNewLogFile()
    {
        // Unlike SwitchToNewLogFile, this leaves the old file in place with its content. The next
        // entries go to a new file, opened without append and named from the current time.
        _logName = null;

        LogWriter.Flush();
        ConsoleWriter.Flush();
        DebugWriter.Flush();
        InfoWriter.Flush();
        WarnWriter.Flush();
        ErrorWriter.Flush();
        FatalWriter.Flush();
        AlwaysWriter.Flush();

        LogWriter = new LoggingTextWriter(CreateLogStream(LogName), System.Console.Error);
        ConsoleWriter = new LeveledTextWriter(LogLevel.Console, LogWriter, Format);
        DebugWriter = new LeveledTextWriter(LogLevel.Debug, LogWriter, Format);
        InfoWriter = new LeveledTextWriter(LogLevel.Info, LogWriter, Format);
        WarnWriter = new LeveledTextWriter(LogLevel.Warn, LogWriter, Format);
        ErrorWriter = new LeveledTextWriter(LogLevel.Error, LogWriter, Format);
        FatalWriter = new LeveledTextWriter(LogLevel.Fatal, LogWriter, Format);
        AlwaysWriter = new LeveledTextWriter(LogLevel.Always, LogWriter, Format);
    }

    public string? LogSubName { get; set; }
    public string? LogPrefix { get; set; }

    /// <summary>
    /// Built once and cached. The name is LogPath combined with LogPrefix, the local time to the
    /// millisecond, "-" and LogSubName, with environment variables expanded. With prefix "svc" and
    /// sub name "api.log" the file is "svc", then the timestamp, then "-api.log"; a null sub name
    /// ends the name in "-.exe.log". A null or empty LogPath gives null, meaning no file.
    /// </summary>
    public string? LogName =>
        _logName ?? (_logName = string.IsNullOrEmpty(LogPath)
            ? null
            : Environment.ExpandEnvironmentVariables(
                Path.Combine(LogPath, $"{LogPrefix}{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}-{LogSubName ?? ".exe.log"}")));

    public TextWriter LogWriter { get; set; }
    public TextWriter ConsoleWriter { get; set; }
    public TextWriter DebugWriter { get; set; }
    public TextWriter InfoWriter { get; set; }
    public TextWriter WarnWriter { get; set; }
    public TextWriter ErrorWriter { get; set; }
    public TextWriter FatalWriter { get; set; }
    public TextWriter AlwaysWriter { get; set; }

    /// <summary>
    /// With the default writers only LogWriter does work here, since the per-level writers inherit
    /// TextWriter's empty Flush.
    /// </summary>
    public void Flush()
    {
        LogWriter.Flush();
        ConsoleWriter.Flush();
        DebugWriter.Flush();
        InfoWriter.Flush();
        WarnWriter.Flush();
        ErrorWriter.Flush();
        FatalWriter.Flush();
        AlwaysWriter.Flush();
    }

    public void Console(string msg)
    {
        // Each level method writes straight to LogWriter with its level, and Write applies this
        // instance's threshold and formatting. The Write variants add no newline.
        Write(msg, LogLevel.Console, true, LogWriter);
    }

    public void ConsoleWrite(string msg)
    {
        Write(msg, LogLevel.Console, false, LogWriter);
    }

    public void Debug(string msg)
    {
        Write(msg, LogLevel.Debug, true, LogWriter);
    }

    public void DebugWrite(string msg)
    {
        Write(msg, LogLevel.Debug, false, LogWriter);
    }

    public void Info(string msg)
    {
        Write(msg, LogLevel.Info, true, LogWriter);
    }

    public void Warn(string msg)
    {
        Write(msg, LogLevel.Warn, true, LogWriter);
    }

    public void Error(string msg)
    {
        Write(msg, LogLevel.Error, true, LogWriter);
    }

    public void Fatal(string msg)
    {
        Write(msg, LogLevel.Fatal, true, LogWriter);
    }

    public void Always(string msg)
    {
        Write(msg, LogLevel.Always, true, LogWriter);
    }

    public void Method(string msg, int frameIndex = 3)
    {
        // Caller names are logged only at an Info or more verbose threshold. Warn and above skip
        // the stack walk entirely.
        if (LogLevel > LogLevel.Info) return;

        // Frame 0 is this method, so frameIndex picks how many calls up the reported method sits.
        // An index past the end of the stack gives no frame, and nothing is logged.
        var method = new StackTrace().GetFrame(frameIndex)?.GetMethod();
        if (method == null) return;

        Info($"{method.ReflectedType?.FullName}.{method.Name} {msg}");
    }

    /// <summary>
    ///     Will log the MethodParams of the calling method
    ///     Can only be called from 5 levels up in the stack or it cannot navigate back far enough to print the method params
    /// </summary>
    public void MethodParams(params object[] values)
    {
        if (LogLevel > LogLevel.Info) return;

        var stackTrace = new StackTrace();
        var call0 = stackTrace.GetFrame(0)?.GetMethod();
        var call1 = stackTrace.GetFrame(1)?.GetMethod();
        var call2 = stackTrace.GetFrame(2)?.GetMethod();
        var call3 = stackTrace.GetFrame(3)?.GetMethod();
        var call4 = stackTrace.GetFrame(4)?.GetMethod();

        var methods = new List<MethodBase?> { call0, call1, call2, call3, call4 };

        MethodBase? method = null;
        // Searches the first five frames for the first one whose name contains neither
        // "MethodParams" nor "LockToUseLogFile" in any case. That passes over this method and the
        // lock helper in Log.
        foreach (var methodBase in methods)
            if (methodBase != null && !methodBase.Name.Contains("MethodParams", StringComparison.InvariantCultureIgnoreCase) && !methodBase.Name.Contains("LockToUseLogFile", StringComparison.InvariantCultureIgnoreCase))
            {
                method = methodBase;
                break;
            }

        if (method == null) return;

        // The method name goes out at Info, but the values follow only at a Debug or lower
        // threshold, as checked in the private Params.
        Info(method.ReflectedType?.FullName + "." + method.Name);
        Params(method, values);
    }

    public void Params(params object[] values)
    {
        if (LogLevel > LogLevel.Info) return;

        var method = new StackTrace().GetFrame(2)?.GetMethod();
        if (method == null) return;

        Params(method, values);
    }

    #endregion

    public string DatePattern = "HH:mm:ss.fff";

    public bool Stamped = true;

    #region Private Helper Functions

    private void Params(MethodBase? methodBase, params object[] values)
    {
        if (LogLevel > LogLevel.Info) return;
        // Values are written only at Debug or a more verbose level, and an empty values array
        // writes nothing.
        if (LogLevel > LogLevel.Debug || values.Length == 0) return;

        // Parameter names come from reflection and are paired with values by position. The longest
        // name sets the padding width.
        var paramNames = methodBase!.GetParameters().Select(x => x.Name).ToArray();
        var maxParamNameLength = paramNames.Max(x => x?.Length ?? 0);

        for (var i = 0; i < paramNames.Length && i < paramNames.Length; i++)
        {
            var paramName = paramNames[i];
            // Missing values print as "???", and values beyond the parameter count are ignored.
            var value = i < values.Length ? values[i] : "???";
            // A List<string> is joined with commas. More than 10 items adds "..." after the full
            // list rather than shortening it.
            var paramValue = value is List<string> stringValues ? string.Join(',', stringValues) + (stringValues.Count > 10 ? "..." : "") : value?.ToString();

            // Masking matches by substring, so any name containing username, password or key in
            // any case, such as apiKey or keyboardLayout, prints xxx. Null values stay null.
            if (paramName?.Contains("username", StringComparison.InvariantCultureIgnoreCase) == true && paramValue != null) paramValue = "xxx";
            if (paramName?.Contains("password", StringComparison.InvariantCultureIgnoreCase) == true && paramValue != null) paramValue = "xxx";
            if (paramName?.Contains("key", StringComparison.InvariantCultureIgnoreCase) == true && paramValue != null) paramValue = "xxx";

            // A 450-character value prints its first 300 characters followed by "...".
            if (paramValue != null && paramValue.Length > 300) paramValue = paramValue.Substring(0, 300) + "...";

            // For parameters (string userName, int count) this writes "   userName : xxx" and "
            // count    : 5", with count padded to the 8 characters of userName.
            Debug("   " + paramName?.PadRight(maxParamNameLength) + " : " + paramValue);
        }
    }

    private StreamWriter? CreateLogStream(string? file, bool append = false)
    {
        lock (_locker)
        {
            _logStream?.Dispose();
            _logStream = null;

            // A null or empty name leaves no file open, so LoggingTextWriter writes to the console
            // writer only.
            if (string.IsNullOrEmpty(file)) return _logStream;

            var directoryPath = Directory.GetParent(file)?.FullName;
            if (!Directory.Exists(directoryPath) && directoryPath != null)
                try
                {
                    Directory.CreateDirectory(directoryPath);
                }
                catch
                {
                    // If the log folder can't be created, the file keeps its name but moves into a
                    // fixed temp folder. _logPath is set to that folder directly, which bypasses
                    // the LogPath setter and its rebuild of the writers.
                    var filename = Path.GetFileName(file);
                    var fallbackPath = OperatingSystem.IsWindows() ? "c:\\windows\\temp\\obdetia" : Path.Combine(Path.GetTempPath(), "obdetia");
                    _logPath = fallbackPath;

                    if (!Directory.Exists(directoryPath)) Directory.CreateDirectory(fallbackPath);

                    file = Path.Combine(fallbackPath, filename);
                }

            _logStream = new StreamWriter(file, append);
            return _logStream;
        }
    }

    private string Format(string msg, LogLevel logLevel)
    {
        // An Info message on thread 7 becomes "14:03:05.123 [7] Info - started". Always omits the
        // level name. Console text, or any text when Stamped is false, passes through unchanged.
        return Stamped && logLevel != LogLevel.Console ? $"{DateTime.Now.ToString(DatePattern)} [{Environment.CurrentManagedThreadId}] {(logLevel == LogLevel.Always ? "" : logLevel.ToString())} - {msg}" : msg;
    }

    private void Write(string msg, LogLevel logLevel, bool line, TextWriter? writer)
    {
        // Levels below this instance's threshold are dropped before formatting. Formatting runs
        // outside the lock, so the timestamp marks when the call arrived.
        if (logLevel < LogLevel) return;
        var formatted = Format(msg, logLevel);
        lock (_locker)
        {
            // A file writer replaced while this call waited is swapped for the current one.
            if (writer is LoggingTextWriter && writer != LogWriter) writer = LogWriter;
            if (line)
                writer?.WriteLine(formatted);
            else
                writer?.Write(formatted);

            // Flushing after each entry means no entry waits in the StreamWriter buffer.
            writer?.Flush();
        }
    }

    #endregion
}

/// <summary>
///     Only used in SimpleLog
/// </summary>
internal class LoggingTextWriter(StreamWriter? outputStream, TextWriter? consoleTextWriter) : TextWriter
{
    /// <summary>
    /// The console writer is only written to. The file stream alone is flushed and disposed with
    /// this writer.
    /// </summary>
    private readonly TextWriter? _consoleTextWriter = consoleTextWriter;
    private readonly StreamWriter? _outputStream = outputStream;
    private bool _disposed;
    /// <summary>
    /// True after a flush with nothing written since, which lets repeated Flush calls skip the
    /// stream.
    /// </summary>
    private bool _flushed;

    public override Encoding Encoding => Encoding.Default;

    ~LoggingTextWriter() => Dispose(false);

    public override void Write(string? value)
    {
        _consoleTextWriter?.Write(value);
        _outputStream?.Write(value);

        _flushed = false;
    }

    public override void WriteLine(string? value)
    {
        _consoleTextWriter?.WriteLine(value);
        _outputStream?.WriteLine(value);

        _flushed = false;
    }

    public override void Flush()
    {
        if (_disposed || _flushed) return;
        _outputStream?.Flush();
        _flushed = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (_disposed) return;

        // Only the file stream is released, so standard error stays open for the next writer.
        if (disposing) _outputStream?.Dispose();

        _disposed = true;

        base.Dispose(disposing);
    }
}

/// <summary>
/// Presents one log level as a TextWriter over a shared writer. Its threshold is read from
/// Log.LogLevel, the facade's current Logger, not from the SimpleLog that built it. WriteLine
/// formats the text with the level, while Write passes it unformatted.
/// </summary>
internal class LeveledTextWriter(
    LogLevel logLevel,
    TextWriter textWriter,
    Func<string, LogLevel, string> format) : TextWriter
{
    private readonly Func<string, LogLevel, string> _format = format;

    public override Encoding Encoding => Encoding.Default;

    private readonly LogLevel _logLevel = logLevel;
    private readonly TextWriter _textWriter = textWriter;

    public override void Write(string? value)
    {
        if (_logLevel < Log.LogLevel) return;
        _textWriter.Write(value);
    }

    public override void WriteLine(string? value)
    {
        if (_logLevel < Log.LogLevel) return;
        _textWriter.WriteLine(_format.Invoke(value!, _logLevel));
    }
}

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MsLogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace garretec.log.microsoft;

public static class LogExtensions
{
    /// <summary>
    /// Sends the host's logging to garretec.log.Log, so that web services log like the rest of the tools.
    /// </summary>
    public static ILoggingBuilder AddLog(this ILoggingBuilder builder)
    {
        builder.Services.AddSingleton<ILoggerProvider, LogProvider>();
        return builder;
    }
}

public sealed class LogProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new LogLogger(categoryName);

    public void Dispose()
    {
        Log.Flush();
    }
}

public sealed class LogLogger(string categoryName) : ILogger
{
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(MsLogLevel logLevel) => logLevel != MsLogLevel.None && Map(logLevel) >= garretec.log.Log.LogLevel;

    public void Log<TState>(MsLogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var msg = $"{categoryName}: {formatter(state, exception)}";
        if (exception != null) msg += Environment.NewLine + exception;
        switch (Map(logLevel))
        {
            case LogLevel.Debug: garretec.log.Log.Debug(msg); break;
            case LogLevel.Info: garretec.log.Log.Info(msg); break;
            case LogLevel.Warn: garretec.log.Log.Warn(msg); break;
            case LogLevel.Error: garretec.log.Log.Error(msg); break;
            default: garretec.log.Log.Fatal(msg); break;
        }
    }

    private static LogLevel Map(MsLogLevel logLevel) => logLevel switch
    {
        MsLogLevel.Trace or MsLogLevel.Debug => LogLevel.Debug,
        MsLogLevel.Information => LogLevel.Info,
        MsLogLevel.Warning => LogLevel.Warn,
        MsLogLevel.Error => LogLevel.Error,
        _ => LogLevel.Fatal,
    };
}

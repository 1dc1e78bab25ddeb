using garretec.log;
using garretec.system.reflection;
using System.Text.Json.Serialization;
using System.Text.Json;
using garretec.system.security.cryptography;
using garretec.system.text.json;
using System.Runtime.InteropServices;

namespace primary_service.Configuration;

/// <summary>
/// Converts log levels between lw.log and Microsoft.Extensions.Logging, in both directions.
/// </summary>
public class LogLevelTranslator
{
    /// <summary>Translate an lw.log LogLevel into a MS LogLevel. NOTE that lw.log log levels 'None' and
    /// 'Critical' will both convert to MS's 'Critical'</summary>
    public static Microsoft.Extensions.Logging.LogLevel? TranslateToMs(LogLevel? brisatecLogLevel)
    {
        if (brisatecLogLevel != null)
        {
            // An enum value with no case here gives null, the same as a null input.
            switch (brisatecLogLevel)
            {
                // Finest, Trace, Detailed and Debug all become Debug, so converting back gives
                // Finest.
                case garretec.log.LogLevel.Finest:
                    return Microsoft.Extensions.Logging.LogLevel.Debug;
                case garretec.log.LogLevel.Detailed:
                    return Microsoft.Extensions.Logging.LogLevel.Debug;
                case garretec.log.LogLevel.Trace:
                    return Microsoft.Extensions.Logging.LogLevel.Debug;
                case garretec.log.LogLevel.Debug:
                    return Microsoft.Extensions.Logging.LogLevel.Debug;
                case garretec.log.LogLevel.Info:
                    return Microsoft.Extensions.Logging.LogLevel.Information;
                case garretec.log.LogLevel.Warning:
                    return Microsoft.Extensions.Logging.LogLevel.Warning;
                case garretec.log.LogLevel.Error:
                    return Microsoft.Extensions.Logging.LogLevel.Error;
                case garretec.log.LogLevel.Critical:
                    return Microsoft.Extensions.Logging.LogLevel.Critical;
                // None maps to Critical, so logging cannot be switched off through this
                // translation.
                case garretec.log.LogLevel.None:
                    return Microsoft.Extensions.Logging.LogLevel.Critical;
                default:
                    return null;
            }
        }
        return null;
    }

    /// <summary>Translate a MS LogLevel into an lw.log LogLevel. NOTE that MS log levels 'None' and
    /// 'Critical' will both convert to lw.log's 'Critical'</summary>
    public static garretec.log.LogLevel? TranslateToBrisatec(Microsoft.Extensions.Logging.LogLevel? msLogLevel)
    {
        if (msLogLevel != null)
        {
            switch (msLogLevel)
            {
                // Trace and Debug both become Finest, so a round trip turns Trace into Debug.
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                    return LogLevel.Finest;
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    return LogLevel.Finest;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    return LogLevel.Info;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    return LogLevel.Warning;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    return LogLevel.Error;
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    return LogLevel.Critical;
                // None becomes Critical, so Critical messages are still logged.
                case Microsoft.Extensions.Logging.LogLevel.None:
                    return LogLevel.Critical;
                default:
                    return null;
            }
        }
        return null;
    }

    /// <summary>Parse a log level into an lw.log log level</summary>
    public static LogLevel? ParseToBrisatec(string? inBrisatecLogLevel)
    {
        // Null means "not set" and stays null; it is never an error.
        if (inBrisatecLogLevel == null)
            return null;

        // This is checked first because Enum.TryParse would accept digits, including values that
        // name no member.
        if (Int32.TryParse(inBrisatecLogLevel, out _))
            throw new ArgumentException("number based log levels are not supported");

        // Names are matched with case, so "warning" is rejected.
        if (Enum.TryParse(inBrisatecLogLevel, out garretec.log.LogLevel logLevel))
            return logLevel;

        throw new ArgumentException(inBrisatecLogLevel + " is not a valid LogLevel");
    }

    /// <summary>Parse a log level into a MS log level</summary>
    public static Microsoft.Extensions.Logging.LogLevel? ParseToMs(string? inMsLogLevel)
    {
        if (inMsLogLevel == null)
            return null;

        if (Int32.TryParse(inMsLogLevel, out _))
            throw new ArgumentException("number based log levels are not supported");

        if (Enum.TryParse(inMsLogLevel, out Microsoft.Extensions.Logging.LogLevel logLevel))
            return logLevel;

        throw new ArgumentException(inMsLogLevel + " is not a valid MsLogLevel");
    }

    /// <summary>Convert from a string to an lw.log log level</summary>
    public static LogLevel? ConvertToBrisatec(string? inMsLogLevel)
    {
        Microsoft.Extensions.Logging.LogLevel? logLevel = ParseToMs(inMsLogLevel);
        garretec.log.LogLevel? brisatecLogLevel = TranslateToBrisatec(logLevel);
        return brisatecLogLevel;
    }

    /// <summary>Convert from a string to a MS log level</summary>
    public static Microsoft.Extensions.Logging.LogLevel? ConvertToMs(string? inBrisatecLogLevel)
    {
        LogLevel? brisatecLogLevel = ParseToBrisatec(inBrisatecLogLevel);
        Microsoft.Extensions.Logging.LogLevel? logLevel = TranslateToMs(brisatecLogLevel);
        return logLevel;
    }
}

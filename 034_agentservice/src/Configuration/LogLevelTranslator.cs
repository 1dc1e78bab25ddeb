/*
 * Converts log levels between the garretec logger's enum and Microsoft.Extensions.Logging's enum,
 * either from enum values or from level names given as text. The Convert methods chain a parse
 * with a translate, so text naming a level in one system yields the matching level of the other.
 */
using Microsoft.Extensions.Logging;
using brisatec = garretec.log;

namespace agent_service.Configuration
{
  public class LogLevelTranslator
  {
    /// <summary>
    /// The mapping loses detail: Trace collapses to Debug and None to Critical in both directions,
    /// so a round trip of Trace returns Debug. A null or unlisted value gives null.
    /// </summary>
    public static LogLevel? TranslateToMs(brisatec.LogLevel? brisatecLogLevel) => brisatecLogLevel switch
    {
      brisatec.LogLevel.Trace => LogLevel.Debug,
      brisatec.LogLevel.Debug => LogLevel.Debug,
      brisatec.LogLevel.Info => LogLevel.Information,
      brisatec.LogLevel.Warning => LogLevel.Warning,
      brisatec.LogLevel.Error => LogLevel.Error,
      brisatec.LogLevel.Critical => LogLevel.Critical,
      brisatec.LogLevel.None => LogLevel.Critical,
      _ => null
    };

    public static brisatec.LogLevel? TranslateToBrisatec(LogLevel? msLogLevel) => msLogLevel switch
    {
      LogLevel.Trace => brisatec.LogLevel.Debug,
      LogLevel.Debug => brisatec.LogLevel.Debug,
      LogLevel.Information => brisatec.LogLevel.Info,
      LogLevel.Warning => brisatec.LogLevel.Warning,
      LogLevel.Error => brisatec.LogLevel.Error,
      LogLevel.Critical => brisatec.LogLevel.Critical,
      LogLevel.None => brisatec.LogLevel.Critical,
      _ => null
    };

    public static brisatec.LogLevel? ParseToBrisatec(string? inBrisatecLogLevel)
    {
      if (inBrisatecLogLevel == null)
      {
        return null;
      }

      // Numeric text is rejected up front because Enum.TryParse would otherwise accept text such
      // as "7" even when no member has that value.
      if (int.TryParse(inBrisatecLogLevel, out _))
      {
        throw new ArgumentException("number based log levels are not supported");
      }

      // The name match is case-sensitive, so "debug" falls through to the exception below.
      if (Enum.TryParse(inBrisatecLogLevel, out brisatec.LogLevel brisatecLogLevel))
      {
        return brisatecLogLevel;
      }

      throw new ArgumentException($"{inBrisatecLogLevel} is not a valid LogLevel");
    }

    public static LogLevel? ParseToMs(string? inMsLogLevel)
    {
      if (inMsLogLevel == null)
      {
        return null;
      }

      if (int.TryParse(inMsLogLevel, out _))
      {
        throw new ArgumentException("number based log levels are not supported");
      }

      if (Enum.TryParse(inMsLogLevel, out LogLevel msLogLevel))
      {
        return msLogLevel;
      }

      throw new ArgumentException($"{inMsLogLevel} is not a valid MsLogLevel");
    }

    /// <summary>
    /// Example: "Trace" parses to the Microsoft Trace level and translates to the garretec Debug
    /// level; null passes through as null.
    /// </summary>
    public static brisatec.LogLevel? ConvertToBrisatec(string? inMsLogLevel) => TranslateToBrisatec(ParseToMs(inMsLogLevel));
    public static LogLevel? ConvertToMs(string? inBrisatecLogLevel) => TranslateToMs(ParseToBrisatec(inBrisatecLogLevel));
  }
}

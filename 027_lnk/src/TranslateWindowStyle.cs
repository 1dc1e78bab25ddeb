/*
 * Converts between ProcessWindowStyle and the integer show codes that shortcuts store: Normal is
 * 1, Maximized is 3 and Minimized is 7. Unknown values fall back to Normal when producing an
 * integer, and to null when producing an enum.
 */
using System.Diagnostics;
using System;

namespace lnk;

public static class TranslateWindowStyle
{
    public static int ToInt(ProcessWindowStyle windowStyle)
    {
        // Hidden, or any other value, falls back to 1.
        return windowStyle switch
        {
            ProcessWindowStyle.Maximized => 3,
            ProcessWindowStyle.Normal => 1,
            ProcessWindowStyle.Minimized => 7,
            _ => 1
        };
    }

    public static int ToInt(string? windowStyle)
    {
        // An unparsable or null string gives null, which becomes Normal and then 1.
        return ToInt(ToEnum(windowStyle).GetValueOrDefault());
    }
    
    public static ProcessWindowStyle? ToEnum(int windowStyle)
    {
        return windowStyle switch
        {
            7 => ProcessWindowStyle.Minimized,
            3 => ProcessWindowStyle.Maximized,
            1 => ProcessWindowStyle.Normal,
            _ => null
        };
    }

    public static ProcessWindowStyle? ToEnum(string? windowStyle)
    {
        // Parsing ignores case. Numeric text is read as the enum's own value, not as a shortcut
        // code, so "3" gives Maximized but "1" gives Hidden.
        if (Enum.TryParse<ProcessWindowStyle>(windowStyle, true, out var result))
        {
            return result;
        }

        return null;
    }
    
    public static string? ToString(ProcessWindowStyle? windowStyle)
    {
        if (windowStyle != null)
        {
            return windowStyle.ToString();
        }
        return null;
    }

    public static string? ToString(int windowStyle)
    {
        return ToString(ToEnum(windowStyle));
    }
}

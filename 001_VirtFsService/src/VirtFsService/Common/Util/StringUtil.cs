using System.Text;

namespace VirtFsService.Common.Util;

public class StringUtil
{
    /// <summary>
    /// Strips at most one trailing '\0', so "ab\0\0" becomes "ab\0". Null or empty input returns an
    /// empty string.
    /// </summary>
    public static string RemoveTrailingNull(string inputString)
    {
       if (string.IsNullOrEmpty(inputString))
       {
          return string.Empty;
       }
       string workingString = inputString;
       if (workingString.Length > 0 && workingString[^1] == '\0')
       {
          workingString = workingString.Remove(workingString.Length - 1, 1);
       }

       return workingString;
    }
    /// <summary>
    /// Decodes UTF-16LE bytes. Fewer than two bytes cannot hold a character, so they give an empty
    /// string, as does null.
    /// </summary>
    public static string StringFromBytes(byte [] inputBytes)
    {
       if (inputBytes == null || inputBytes.Length < 2)
          return string.Empty;
       return RemoveTrailingNull(Encoding.Unicode.GetString(inputBytes));
    }

    /// <summary>
    /// A kernel device path made openable from user mode: "\Device\HarddiskVolume3\a.exe" gives
    /// "\\?\GLOBALROOT\Device\HarddiskVolume3\a.exe". Other paths are returned as given.
    /// </summary>
    public static string ReplaceDeviceWithSystemPrefix(string path)
    {
        return path != null && path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)
            ? @"\\?\GLOBALROOT" + path
            : path;
    }

    /// <summary>
    /// A path without its trailing file spec and separator: "C:\Data\*.*" and "C:\Data\" give
    /// "C:\Data".
    /// </summary>
    public static string CleanTrailingSpecAndSlash(string path)
    {
        foreach (var spec in new[] { "*.*", "*" })
        {
            if (path.EndsWith(spec, StringComparison.Ordinal))
            {
                path = path.Substring(0, path.Length - spec.Length);
                break;
            }
        }
        return path.TrimEnd('\\');
    }
}

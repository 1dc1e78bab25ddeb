using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace garretec.arg_parser;

public static class CommandLine
{
  [DllImport(@"shell32.dll", SetLastError = true)]
  private static extern IntPtr CommandLineToArgvW(
    [MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

  [DllImport("kernel32.dll")]
  private static extern IntPtr LocalFree(IntPtr hMem);

  /// <summary>
  /// Splits one line with the Windows shell rules for quotes and backslashes: through the shell on
  /// Windows, by the same rules in managed code elsewhere.
  /// </summary>
  public static string[] Split(string unSplitArgumentLine)
  {
    if (!OperatingSystem.IsWindows()) return SplitManaged(unSplitArgumentLine);

    var argPointer = CommandLineToArgvW(unSplitArgumentLine, out var argCount);
    if (argPointer == IntPtr.Zero)
    {
      throw new ArgumentException("Unable to split argument.", new Win32Exception());
    }

    try
    {
      var args = new string[argCount];
      for (var i = 0; i < argCount; i++)
      {
        // The result is an array of argCount string pointers, read one pointer-width at a time.
        var p = Marshal.ReadIntPtr(argPointer, i * IntPtr.Size);
        args[i] = Marshal.PtrToStringUni(p) ?? "";
      }

      return args;
    }
    finally
    {
      // The array is allocated by the shell call as a single block, so one LocalFree releases it
      // along with its strings; the strings were already copied into managed memory.
      LocalFree(argPointer);
    }
  }

  /// <summary>
  /// The shell's rules: white space separates arguments outside quotes; 2n backslashes before a
  /// quote give n backslashes and the quote toggles quoting, 2n+1 give n and a literal quote; other
  /// backslashes are literal; inside quotes a doubled quote is a literal one.
  /// </summary>
  private static string[] SplitManaged(string line)
  {
    var args = new List<string>();
    var current = new System.Text.StringBuilder();
    bool inQuotes = false, started = false;
    for (var i = 0; i < line.Length; i++)
    {
      var c = line[i];
      if (c == '\\')
      {
        var count = 0;
        while (i < line.Length && line[i] == '\\') { count++; i++; }
        if (i < line.Length && line[i] == '"')
        {
          current.Append('\\', count / 2);
          if (count % 2 == 1) current.Append('"');
          else i--;
        }
        else
        {
          current.Append('\\', count);
          i--;
        }
        started = true;
      }
      else if (c == '"')
      {
        if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
        else inQuotes = !inQuotes;
        started = true;
      }
      else if (char.IsWhiteSpace(c) && !inQuotes)
      {
        if (started) args.Add(current.ToString());
        current.Clear();
        started = false;
      }
      else
      {
        current.Append(c);
        started = true;
      }
    }
    if (started) args.Add(current.ToString());
    return args.ToArray();
  }
}

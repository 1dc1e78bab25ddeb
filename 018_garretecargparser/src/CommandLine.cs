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
  /// Splits one line with the Windows shell rules for quotes and backslashes, so it works only on
  /// Windows.
  /// </summary>
  public static string[] Split(string unSplitArgumentLine)
  {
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
}

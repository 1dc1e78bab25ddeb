/*
 * Splits a command line with the shell's CommandLineToArgvW parsing and rebuilds it as one
 * executable string and one argument string. Any part that contains a space is wrapped in double
 * quotes. GetCommandParts drives the work, and SplitArgs copies the native argument array into
 * managed strings and then frees it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace VirtFsService.Util.Native
{
    public class CommandLineUtil
    {
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine,
            out int pNumArgs);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static void GetCommandParts(string commandLine, out string executable, out string arguments)
        {
            arguments = string.Empty;
            var parts = SplitArgs(commandLine);

            if (parts.Length == 0) throw new Win32Exception("No parts found in command line: " + commandLine);
            executable = parts[0];
            // Example: splitting "C:\Program Files\app.exe" -a "b c" yields three parts. The first
            // part gets its quotes back, and the arguments become -a "b c".
            if (executable.Contains(" ")) executable = "\"" + executable + "\"";
            for (var i = 1; i < parts.Length; i++)
            {
                var arg = parts[i];
                if (arg.Contains(" ")) arg = "\"" + arg + "\"";
                arguments += arg + " ";
            }

            // Removes the single trailing space the loop leaves behind; when there is only an
            // executable part, arguments stays empty.
            arguments = arguments.TrimEnd(' ');
        }

        private static string[] SplitArgs(string unsplitArgumentLine)
        {
            var numberOfArgs = 0;
            var ptrToSplitArgs = CommandLineToArgvW(unsplitArgumentLine, out numberOfArgs);

            // A zero pointer signals failure, and the parameterless Win32Exception picks up the
            // error code that SetLastError = true preserved.
            if (ptrToSplitArgs == IntPtr.Zero)
                throw new ArgumentException("Unable to split argument.", new Win32Exception());

            try
            {
                var splitArgs = new string[numberOfArgs];

                // ptrToSplitArgs is an array of pointers to null terminated Unicode strings.
                // Copy each of these strings into our split argument array.
                for (var i = 0; i < numberOfArgs; i++)
                    splitArgs[i] = Marshal.PtrToStringUni(
                        Marshal.ReadIntPtr(ptrToSplitArgs, i * IntPtr.Size));

                return splitArgs;
            }
            finally
            {
                // Free memory obtained by CommandLineToArgW.
                LocalFree(ptrToSplitArgs);
            }
        }
    }
}

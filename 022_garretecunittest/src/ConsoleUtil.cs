/*
 * Runs an action while Console output or error is redirected into an in-memory buffer, and returns
 * the text the action wrote. The previous writer is put back afterwards.
 */
using System;
using System.IO;

namespace garretec.unittest
{
    public class ConsoleUtil
    {
        public static string CaptureStdOut(Action action)
        {
            var lastStdOut = Console.Out;
            try
            {
                var consoleOutput = new System.Text.StringBuilder();
                Console.SetOut(new StringWriter(consoleOutput));

                action();

                return consoleOutput.ToString();
            }
            finally
            {
                // Restoring in finally keeps the console usable even when the action throws, but
                // the captured text is then lost along with the exception.
                Console.SetOut(lastStdOut);
            }
        }

        public static string CaptureStdError(Action action)
        {
            var lastStdErr = Console.Error;
            try
            {
                var consoleOutput = new System.Text.StringBuilder();
                Console.SetError(new StringWriter(consoleOutput));
                action();

                return consoleOutput.ToString();
            }
            finally
            {
                Console.SetError(lastStdErr);
            }
        }
    }
}

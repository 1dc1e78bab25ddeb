/*
 * Self-test that runs through the real command line. Run calls Program.Main for Help, Create, Get
 * and Find with the current log settings and checks each exit code. It reads the created shortcut
 * back as JSON from captured standard output and compares each field with what was written. Any
 * assert throws, which skips the end of the try block and leaves cleanup and the error banner to
 * the finally block. The test folder is deleted before the run and again on both success and
 * failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using garretec.log;

namespace lnk;

internal static class Test
{
    public static void Run(string? testFolder)
    {
        Log.MethodParams(testFolder);
        if (string.IsNullOrEmpty(testFolder))
        {
            // On Windows the default is given in environment-variable form and expanded on the
            // next line.
            testFolder = OperatingSystem.IsWindows() ? @"%UserProfile%\Desktop\test-lnk" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "test-lnk");
        }
        testFolder = Environment.ExpandEnvironmentVariables(testFolder);
        var lnkFile = Path.Combine(testFolder, "test link.lnk");
        // The target is left unexpanded so that Lnk.Create's expansion gets exercised. The check
        // below compares against the expanded form.
        var targetFile = @"%windir%\System32\notepad.exe";
        var description = "lnk.exe created this link!";
        var hotkey = "Alt+Ctrl+G";
        var iconIndex = 3;
        // The icon location is also passed unexpanded. The comparison below expects the read-back
        // value to keep the %SystemRoot% form.
        var iconLocation = @"%SystemRoot%\System32\SHELL32.dll";
        var windowStyle = ProcessWindowStyle.Maximized;
        var workingDirectory = @"c:\users";
        var arguments = @"/fred ""winning"" /tim 4 /win";
        var overallSuccess = true;
        try
        {
            // The current log settings are passed into each nested Main call so those runs log the
            // same way as this one.
            var logLevel = Log.LogLevel;
            var logPath = Log.LogPath;
            if (Directory.Exists(testFolder))
            {
                Directory.Delete(testFolder, true);
            }
            var exitCode = global::lnk.Program.Main(["help", "/loglevel", $"{logLevel}", "/logpath", $"\"{logPath}\""]);
            AssertAreEqual(0, exitCode);

            // /Args goes last because the help text requires it to be the final parameter.
            exitCode = global::lnk.Program.Main([
                "create",
                "/file", $"\"{lnkFile}\"" ,
                "/target", $"\"{targetFile}\"",
                "/description", $"\"{description}\"",
                "/hotkey", $"\"{hotkey}\"",
                "/iconIndex", $"\"{iconIndex}\"",
                "/iconLocation", $"\"{iconLocation}\"",
                "/WindowStyle", $"\"{windowStyle}\"",
                "/WorkingDirectory", $"\"{workingDirectory}\"",                
                "/loglevel", $"{logLevel}",
                "/logpath", $"\"{logPath}\"",
                "/Args", $"\"{arguments}\"",
            ]);
            AssertAreEqual(0, exitCode);
            AssertIsTrue(File.Exists(lnkFile), $"file : {lnkFile}");

            // Get prints its JSON to the console, so standard output is redirected into a string
            // for the duration of the call.
            var actualPayload = CaptureStdOut(() =>
            {
                exitCode = global::lnk.Program.Main(["Get", "/file", $"\"{lnkFile}\"", "/loglevel", $"{logLevel}", "/logpath", $"\"{logPath}\""]);
            });
            AssertAreEqual(0, exitCode);
            
            var actual = JsonSerializer.Deserialize<WinLink>(actualPayload);
            AssertAreEqual(lnkFile, actual?.File, StringComparison.OrdinalIgnoreCase);
            AssertAreEqual(Environment.ExpandEnvironmentVariables(targetFile), actual?.Target, StringComparison.OrdinalIgnoreCase);
            AssertAreEqual(description, actual?.Description, StringComparison.OrdinalIgnoreCase);
            AssertAreEqual(hotkey, actual?.HotKey, StringComparison.OrdinalIgnoreCase);
            AssertAreEqual(iconIndex, actual?.IconIndex);
            AssertAreEqual(iconLocation, actual?.IconLocation, StringComparison.OrdinalIgnoreCase);
            // Window styles are compared by name because WindowStyle is a non-nullable enum on
            // WinLink.
            AssertAreEqual(windowStyle.ToString(), actual?.WindowStyle.ToString(), StringComparison.OrdinalIgnoreCase);
            AssertAreEqual(workingDirectory, actual?.WorkingDirectory, StringComparison.OrdinalIgnoreCase);
            AssertAreEqual(arguments, actual?.Arguments, StringComparison.OrdinalIgnoreCase);
            
            exitCode = global::lnk.Program.Main(["find", "/loglevel", $"{logLevel}", "/logpath", $"\"{logPath}\""]);
            AssertAreEqual(0, exitCode);

            if (Directory.Exists(testFolder))
            {
                Directory.Delete(testFolder, true);
            }
            // Reaching this line means every assert passed. Clearing the flag makes the finally
            // block skip cleanup and the error banner.
            overallSuccess = false;
            Log.Always("-----------------------------------------------------------------------------------");
            Log.Always("---------------------- TEST COMPLETED WITHOUT ERRORS ------------------------------");
            Log.Always("-----------------------------------------------------------------------------------");
        }
        finally
        {
            if (overallSuccess)
            {
                Log.Always("cleaning up as best we can");
                try
                {
                    if (Directory.Exists(testFolder))
                    {
                        Directory.Delete(testFolder, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"delete test folder error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                }        
                Log.Always("ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
                Log.Always("ERRORS ERRORS ERRORS --- TEST COMPLETED WITH ERRORS --- ERRORS ERRORS ERRORS ERRORS");
                Log.Always("ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
            }
        }
    }

    private static void AssertAreEqual(int? expected, int? actual)
    {
        if (expected != actual)
        {
            throw new Exception($"expected: {expected}, actual: {actual}");
        }
    }

    private static void AssertAreEqual(string? expected,
                                       string? actual,
                                       StringComparison stringComparison = StringComparison.OrdinalIgnoreCase)
    {
        // Two nulls count as equal. A null expected value with a non-null actual value fails. A
        // null actual value fails through Equals returning false.
        if (expected == null && actual == null)
        {
            return;
        }
        if (expected == null)
        {
            throw new Exception($"expected: {expected}, actual: {actual}");
        }
        if (!expected.Equals(actual, stringComparison))
        {
            throw new Exception($"expected: {expected}, actual: {actual}");
        }    
    }

    private static void AssertIsTrue(bool condition, string? msg)
    {
        if (!condition)
        {
            throw new Exception($"assertion is not true : {msg}");
        }
    }

    /// <summary>
    /// The original writer is restored in the finally block, even if the action throws.
    /// </summary>
    private static string CaptureStdOut(Action action)
    {
        var lastStdOut = Console.Out;
        try
        {
            var sb = new StringBuilder();
            Console.SetOut(new StringWriter(sb));
            action();
            return sb.ToString();
        }
        finally
        {
            Console.SetOut(lastStdOut);
        }
    }
}

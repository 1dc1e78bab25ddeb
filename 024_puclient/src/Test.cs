/*
 * End-to-end check that runs the tool against a running service by calling Program.Main with
 * argument arrays, as a command line would. It writes an embedded sample package to an input
 * folder and adds it. It then fetches the package back as JSON and as XML, removes it, and expects
 * a final fetch to fail with -1. Each step is checked by small assertion helpers that throw, and
 * CaptureStdOut collects the package id that AddPackage prints. The test folder is kept on success
 * and deleted on failure.
 */
using System;
using System.Text;
using System.IO;
using garretec.log;
using FileAttributes = System.IO.FileAttributes;

namespace pu_client;

public static class Test
{
    public static void Run(string? testFolder, string address, string username, string password)
    {
        Log.MethodParams(testFolder, address, username, password);

        if (string.IsNullOrEmpty(testFolder))
        {
            // On Windows the default is a folder on the Desktop under the user profile, elsewhere
            // the temp directory; the %UserProfile% token only resolves through the expansion that
            // follows.
            testFolder = OperatingSystem.IsWindows() ? $"%UserProfile%\\Desktop\\test-pu-client" : Path.Combine(Path.GetTempPath(), "test-pu-client");
        }
        testFolder = Environment.ExpandEnvironmentVariables(testFolder);
        var inputFolder  = Path.Combine(testFolder, "input");
        var outputFolder = Path.Combine(testFolder, "output");

        var inputFile = Path.Combine(inputFolder, "sample-package-xml.xml");
        var outputJsonFile = Path.Combine(outputFolder, "out.json");
        var outputXmlFile  = Path.Combine(outputFolder, "out.xml");

        // An empty address, username or password falls back to a fixed local test default.
        if (string.IsNullOrEmpty(address))
        {
            address = "http://localhost:9073";
        }

        if (string.IsNullOrEmpty(username))
        {
            username = "test";
        }

        if (string.IsNullOrEmpty(password))
        {
            password = "correct";
        }

        var error = true;
        try
        {
            // The current log level and path are passed to every nested Main call, so the sub-runs
            // log with the same settings.
            var logLevel = Log.LogLevel;
            var logPath  = Log.LogPath;
            // Any folder from an earlier run is removed first, so old output files cannot satisfy
            // the file-exists checks.
            if (Directory.Exists(testFolder))
            {
                Directory.Delete(testFolder, true);
            }
            Directory.CreateDirectory(inputFolder);

            var resourceFile = Properties.Resources.sample_package_xml_xml;
            File.WriteAllText(inputFile, resourceFile);

            // Help must exit with 0, which checks parsing and help output before any service call.
            var exitCode = Program.Main(new []{"help", "/loglevel", $"{logLevel}", "/logpath", $"\"{logPath}\""});
            AssertAreEqual(0, exitCode);

            // AddPackage's standard output is the new id, with its line end trimmed by
            // CaptureStdOut.
            var id = CaptureStdOut(() =>
            {
                exitCode = Program.Main(new []{"AddPackage", "/file", $"\"{inputFile}\"", "/address", $"\"{address}\"", "/username", $"\"{username}\"", "/password", $"\"{password}\"", "/loglevel", $"{logLevel}", "/logpath", $"\"{logPath}\""});
            });
            AssertAreEqual(0, exitCode);
            AssertIsNotNullOrEmpty(id);

            var stdout = CaptureStdOut(() =>
            {
                exitCode = Program.Main(new []{"GetPackage", "/id", $"\"{id}\"", "/file", $"\"{outputJsonFile}\"", "/address", $"\"{address}\"", "/username", $"\"{username}\"", "/password", $"\"{password}\"", "/loglevel", $"{logLevel}", "/logpath", $"\"{logPath}\""});
            });
            AssertAreEqual(0, exitCode);
            AssertIsNotNullOrEmpty(stdout);
            AssertFileExists(outputJsonFile);

            // The XML output goes through PackageConverter, which covers the other file branch of
            // PuClient.Get.
            exitCode = Program.Main(new []{"GetPackage", "/id", $"\"{id}\"", "/file", $"\"{outputXmlFile}\"", "/address", $"\"{address}\"", "/username", $"\"{username}\"", "/password", $"\"{password}\"", "/loglevel", $"{logLevel}", "/logpath", $"\"{logPath}\""});
            AssertAreEqual(0, exitCode);
            AssertFileExists(outputXmlFile);

            exitCode = Program.Main(new []{"RemovePackage", "/id", $"\"{id}\"", "/address", $"\"{address}\"", "/username", $"\"{username}\"", "/password", $"\"{password}\"", "/loglevel", $"{logLevel}", "/logpath", $"\"{logPath}\""});
            AssertAreEqual(0, exitCode);

            exitCode = Program.Main(new []{"GetPackage", "/id", $"\"{id}\"", "/address", $"\"{address}\"", "/username", $"\"{username}\"", "/password", $"\"{password}\"", "/loglevel", $"{logLevel}", "/logpath", $"\"{logPath}\""});
            AssertAreEqual(-1, exitCode);   // should fail with exit code of -1, cannot get a package if it has been deleted

            // Cleared only after every step has passed; a thrown assertion leaves it true for the
            // finally block.
            error = false;
            Log.Always($"-----------------------------------------------------------------------------------");
            Log.Always($"---------------------- TEST COMPLETED WITHOUT ERRORS ------------------------------");
            Log.Always($"-----------------------------------------------------------------------------------");
        }
        finally
        {
            // On success the folder and its outputs stay in place. Any exception still propagates
            // to the caller after the cleanup.
            if (error)
            {
                Log.Always($"cleaning up as best we can");

                // A cleanup failure is only logged, so it cannot replace the original exception.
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

                Log.Always($"ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
                Log.Always($"ERRORS ERRORS ERRORS --- TEST COMPLETED WITH ERRORS --- ERRORS ERRORS ERRORS ERRORS");
                Log.Always($"ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
            }
        }
    }

    /// <summary>
    /// Each assertion throws a plain Exception, which ends Run through its finally block.
    /// </summary>
    private static void AssertAreEqual(int expected, int actual)
    {
        if (expected == actual) return;
        throw new Exception($"expected: {expected}, actual: {actual}");
    }

    private static void AssertIsNotNullOrEmpty(string value)
    {
        if (!string.IsNullOrEmpty(value)) return;
        throw new Exception("expected not null or empty");
    }

    private static void AssertFileExists(string file)
    {
        if (File.Exists(file)) return;
        throw new Exception($"expected {file} to exist");
    }

    /// <summary>
    /// Redirects Console.Out while the action runs and always restores it, even if the action
    /// throws. One trailing line end is trimmed, so "abc\r\n" (on Linux "abc\n") returns "abc".
    /// </summary>
    private static string CaptureStdOut(Action action)
    {
        var originalOut = Console.Out;
        try
        {
            var sb     = new StringBuilder();
            var writer = new StringWriter(sb);
            Console.SetOut(writer);

            action.Invoke();
            var stdOut = sb.ToString();
            if (stdOut.EndsWith(Environment.NewLine))
            {
                stdOut = stdOut[..^Environment.NewLine.Length];
            }

            return stdOut;
        }
        finally
        {
            Console.SetOut(originalOut);
        }
    }
}

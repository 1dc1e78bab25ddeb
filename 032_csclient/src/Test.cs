/*
 * Runs an end-to-end smoke test by calling Program.Main with successive command lines. The steps
 * are help, ping, begincapture on a test folder, endcapture, and downloadcap into that folder.
 * Each step must return exit code 0, and the downloaded capture file must exist. The order
 * matters: a capture begins before it ends and the download follows. Every call forwards the
 * current log level and path. A failed check throws; the finally block then tries to delete the
 * test folder and logs an error banner while the exception propagates.
 */
namespace cs_client;

internal static class Test
{
    public static void Run(string testFolder)
    {
        garretec.log.Log.MethodParams(testFolder);
        // A null or empty folder falls back to cs-client-test on the desktop. On Windows the
        // desktop path comes from %UserProfile%, elsewhere from the Desktop special folder.
        if (string.IsNullOrEmpty(testFolder))
        {
            testFolder = System.OperatingSystem.IsWindows() ? System.Environment.ExpandEnvironmentVariables("%UserProfile%\\Desktop\\cs-client-test") : System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "cs-client-test");
        }

        // Starts as true, so any exception before the success line leaves it set and the finally
        // block reports failure.
        var wasError = true;
        try
        {
            var logLevelString = garretec.log.Log.LogLevel;
            var logPathString = garretec.log.Log.LogPath;
            var capFileString = System.IO.Path.Combine(testFolder,"my.cap");
            // Removes leftovers from an earlier run, so the later file check cannot pass on an old
            // capture.
            if (System.IO.Directory.Exists(testFolder))
            {
                System.IO.Directory.Delete(testFolder, true);
            }
            // help
            var exitCode = Program.Main([
                "help",
                "/loglevel",
                $"{logLevelString}",
                "/logpath",
                "\"" + logPathString + "\"",
            ]);
            AssertAreEqual(0, exitCode);
            // ping
            exitCode = Program.Main([
                "ping",
                "/loglevel",
                $"{logLevelString}",
                "/logpath",
                "\"" + logPathString + "\"",
            ]);
            AssertAreEqual(0, exitCode);
            // begincapture
            System.IO.Directory.CreateDirectory(testFolder);
            exitCode = Program.Main([
                "begincapture",
                "/folder",
                "\"" + testFolder + "\"",
                "/loglevel",
                $"{logLevelString}",
                "/logpath",
                "\"" + logPathString + "\"",
            ]);
            AssertAreEqual(0, exitCode);
            // endcapture
            exitCode = Program.Main([
                "endcapture",
                "/loglevel",
                $"{logLevelString}",
                "/logpath",
                "\"" + logPathString + "\"",
            ]);
            AssertAreEqual(0, exitCode);
            // downloadcap
            exitCode = Program.Main([
                "downloadcap",
                "/file",
                "\"" + capFileString + "\"",
                "/loglevel",
                $"{logLevelString}",
                "/logpath",
                "\"" + logPathString + "\"",
            ]);
            // The file check runs before the exit-code check, so a missing capture is reported
            // first even when downloadcap returned 0.
            AssertIsTrue(System.IO.File.Exists(capFileString));
            AssertAreEqual(0, exitCode);

            if (System.IO.Directory.Exists(testFolder))
            {
                System.IO.Directory.Delete(testFolder, true);
            }

            // Set only after every step and the success cleanup have passed.
            wasError = false;
            garretec.log.Log.Always("-----------------------------------------------------------------------------------");
            garretec.log.Log.Always("---------------------- TEST COMPLETED WITHOUT ERRORS ------------------------------");
            garretec.log.Log.Always("-----------------------------------------------------------------------------------");
        }
        finally
        {
            if (wasError)
            {
                garretec.log.Log.Always("cleaning up as best we can");
                // The cleanup delete is wrapped so a failure there only warns. An exception thrown
                // from a finally block would otherwise replace the original one.
                try
                {
                    if (System.IO.Directory.Exists(testFolder))
                    {
                        System.IO.Directory.Delete(testFolder, true);
                    }
                }
                catch (System.Exception ex)
                {
                    garretec.log.Log.Warn($"delete test folder error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                }
                garretec.log.Log.Always("ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
                garretec.log.Log.Always("ERRORS ERRORS ERRORS --- TEST COMPLETED WITH ERRORS --- ERRORS ERRORS ERRORS ERRORS");
                garretec.log.Log.Always("ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS ERRORS");
            }
        }
    }

    /// <summary>
    /// Throws instead of returning a result, so the first mismatch ends the run and reaches the
    /// finally block in Run.
    /// </summary>
    private static void AssertAreEqual(int expected, int actual)
    {
        if (expected != actual)
        {
            throw new System.Exception($"expected: {expected}, actual: {actual}");
        }
    }

    /// <summary>
    /// Same contract as AssertAreEqual, used for the capture file existence check.
    /// </summary>
    private static void AssertIsTrue(bool actual)
    {
        if (!actual)
        {
            throw new System.Exception("expected: true, actual: false");
        }
    }
}

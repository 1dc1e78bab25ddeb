/*
 * Runs an end-to-end test. Run resets the root test folder, moves the current directory next to
 * this executable, starts the services, registers the agent with the primary service and runs one
 * test case; teardown and cleanup then run even if a step failed. Each test case fixes a set of
 * inputs and hands them to Test, which drives the primary client through three steps: write an arg
 * file, write a packages file, then request package creation and check the exit code. Success
 * cases then check the produced package files on disk. The service wrappers keep their processes
 * in static fields, which is how StandUp and the later stop calls refer to the same processes.
 */
using obdetia_model;
using garretec.log;
using garretec.system.security.cryptography;

namespace obdetia_integration_test;

public static class IntegrationTest
{
    /// <summary>
    /// On Windows the path keeps the literal %UserProfile% token, which Run expands with
    /// Environment.ExpandEnvironmentVariables. Elsewhere the profile folder is resolved here, so
    /// both forms end in Desktop/fp-integration-test under the user profile.
    /// </summary>
    internal static readonly string RootTestFolder = OperatingSystem.IsWindows() ? @"%UserProfile%\Desktop\fp-integration-test" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop", "fp-integration-test");
    /// <summary>
    /// Trace level shared by every test case; because it is const, each case can copy it into its
    /// own const local named logLevel.
    /// </summary>
    private const LogLevel LogLevel = garretec.log.LogLevel.Trace;
    /// <summary>
    /// Local HTTPS addresses of the primary and agent services; Initialize registers AgentAddress
    /// with the service at PrimaryAddress.
    /// </summary>
    private const string PrimaryAddress = "https://localhost:9075";
    private const string AgentAddress = "https://localhost:9074";

    private const string GooglePassword = "<service-account-json>";

    /// <summary>
    /// Exceptions from StandUp, Initialize or the test still reach the caller, but only after the
    /// finally block has torn down and cleaned up. Teardown errors are logged as warnings so they
    /// don't replace the original exception.
    /// </summary>
    public static void Run(string rootTestFolder, bool? noTestCleanup)
    {
        Log.MethodParams(rootTestFolder, noTestCleanup);

        // A null argument falls back to the default folder even though the parameter type is
        // non-nullable. Expansion then turns a %UserProfile% token into a real path and leaves
        // paths without tokens unchanged.
        rootTestFolder ??= RootTestFolder;
        rootTestFolder = Environment.ExpandEnvironmentVariables(rootTestFolder);
        // Removes anything left by an earlier run, so old logs or package files cannot be counted
        // by ValidatePackage.
        if (Directory.Exists(rootTestFolder))
        {
            Directory.Delete(rootTestFolder, true);
        }

        Log.Always("currentDirectory : " + Directory.GetCurrentDirectory());
        // Services are started by bare file name, and RunAsync looks for them in the current
        // directory. The current directory is therefore moved to the folder holding this
        // executable; if ProcessPath or its parent is null, an empty string is passed instead.
        Directory.SetCurrentDirectory(Directory.GetParent(Environment.ProcessPath ?? "")?.FullName ?? "");
        Log.Always("currentDirectory : " + Directory.GetCurrentDirectory());

        // StandUp comes before Initialize because Initialize sends client commands to the primary
        // service, which must be running. Only test case 1, TestSuccess, is run here.
        try
        {
            StandUp(rootTestFolder);
            Initialize(rootTestFolder);

            TestSuccess(1, rootTestFolder);
        }
        finally
        {
            // A TearDown failure is only logged, so Cleanup still runs.
            try
            {
                TearDown();
            }
            catch (Exception ex)
            {
                Log.Warn($"tear down error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
            }

            // Only an explicit true keeps the folder; both null and false lead to deletion.
            // Cleanup stops every service again, and TryKill swallows any error from that.
            Cleanup(rootTestFolder, noTestCleanup == true);
        }
    }

    /// <summary>
    /// Baseline case: a VHD package written into the case folder itself. The installer is told to
    /// return 0 and 0 is expected, with a 30000 ms timeout; the run waits for completion, expects
    /// exit code 0 from the create step and then checks the package files. For testNumber 1 the
    /// folder is rootTestFolder/1.
    /// </summary>
    public static void TestSuccess(int testNumber, string rootTestFolder)
    {
        Log.MethodParams(testNumber, rootTestFolder);
        var testFolder = Path.Combine(rootTestFolder, testNumber.ToString());
        var argFile = Path.Combine(testFolder, @"sample-arg-file.json");
        const PackageType type = PackageType.Vhd;
        var path = testFolder;
        const LogLevel logLevel = LogLevel;
        var logPath = testFolder;
        var packagesFile = Path.Combine(testFolder, @"PackagesFile.json");
        const int expectInstallerExitCode = 0;
        const int installerWillReturnExitCode = 0;
        const int installerTimeoutMs = 30000;
        const bool installerDoNothing = false;
        // Built from the exit code the sample installer should return and whether it should do
        // nothing. This lets each case set the actual code apart from the expected one.
        var installerArgs = Installer.InstallArgs(installerWillReturnExitCode, installerDoNothing);
        const bool waitForDone = true;
        const bool validatePackage = true;
        const int expectedCreatePackagesExitCode = 0;

        Test(
            testNumber,
            testFolder,
            argFile,
            CryptoType.Aes,
            "key",
            type,
            path,
            "http://localhost:9073",
            "test",
            "correct",
            packagesFile,
            "test1",
            20,
            "sample-installer.exe",
            expectInstallerExitCode,
            installerTimeoutMs,
            installerWillReturnExitCode,
            installerDoNothing,
            installerArgs,
            waitForDone,
            expectedCreatePackagesExitCode,
            logLevel,
            logPath,
            validatePackage);
    }

    /// <summary>
    /// Variant that takes the package destination and its credentials from the caller instead of
    /// using the case folder. It calls the three client steps directly rather than through Test,
    /// and it never runs ValidatePackage, so the output is not checked on disk.
    /// </summary>
    public static void TestSuccess_Cloud(int testNumber, string rootTestFolder, string path, string pathUsername, string pathPassword)
    {
        Log.MethodParams(testNumber, rootTestFolder);
        var testFolder = Path.Combine(rootTestFolder, testNumber.ToString());
        var argFile = Path.Combine(testFolder, @"sample-arg-file.json");
        const PackageType type = PackageType.Vhd;
        const LogLevel logLevel = LogLevel;
        var logPath = testFolder;
        var packagesFile = Path.Combine(testFolder, @"PackagesFile.json");
        const int expectInstallerExitCode = 0;
        const int installerWillReturnExitCode = 0;
        const int installerTimeoutMs = 30000;
        const bool installerDoNothing = false;
        var installerArgs = Installer.InstallArgs(installerWillReturnExitCode, installerDoNothing);
        const bool waitForDone = true;
        const int expectedCreatePackagesExitCode = 0;

        Log.MethodParams(testNumber);
        try
        {
            // Removes the case folder so the client steps do not start from an arg or packages
            // file left by an earlier run.
            if (Directory.Exists(testFolder))
            {
                Directory.Delete(testFolder, true);
            }

            // The caller's path credentials are passed through here; Test passes null for these.
            PrimaryClient.CreateArgFile(
                argFile,
                CryptoType.Aes,
                "key",
                type,
                path,
                pathUsername,
                pathPassword,
                "http://localhost:9073",
                "test",
                "correct",
                logLevel,
                logPath);

            PrimaryClient.AddPackagesFile(
                packagesFile,
                CryptoType.Aes,
                "key",
                "test1",
                20,
                "sample-installer.exe",
                expectInstallerExitCode,
                installerTimeoutMs,
                installerArgs,
                logLevel,
                logPath);

            PrimaryClient.CreatePackages(
                PrimaryAddress,
                packagesFile,
                argFile,
                CryptoType.Aes,
                "key",
                waitForDone,
                expectedCreatePackagesExitCode,
                logLevel,
                logPath);
        }
        finally
        {
            // Runs whether or not a client step threw an assertion exception.
            Installer.Uninstall();
        }
    }

    /// <summary>
    /// Same as TestSuccess except that the package type is Vhdx, which makes ValidatePackage look
    /// for .vhdx files.
    /// </summary>
    public static void TestSuccessVhdx(int testNumber, string rootTestFolder)
    {
        Log.MethodParams(testNumber, rootTestFolder);
        var testFolder = Path.Combine(rootTestFolder, testNumber.ToString());
        var argFile = Path.Combine(testFolder, @"sample-arg-file.json");
        const PackageType type = PackageType.Vhdx;
        var path = testFolder;
        const LogLevel logLevel = LogLevel;
        var logPath = testFolder;
        var packagesFile = Path.Combine(testFolder, @"PackagesFile.json");
        const int expectInstallerExitCode = 0;
        const int installerWillReturnExitCode = 0;
        const int installerTimeoutMs = 30000;
        const bool installerDoNothing = false;
        var installerArgs = Installer.InstallArgs(installerWillReturnExitCode, installerDoNothing);
        const bool waitForDone = true;
        const bool validatePackage = true;
        const int expectedCreatePackagesExitCode = 0;

        Test(
            testNumber,
            testFolder,
            argFile,
            CryptoType.Aes,
            "key",
            type,
            path,
            "http://localhost:9073",
            "test",
            "correct",
            packagesFile,
            "test1",
            20,
            "sample-installer.exe",
            expectInstallerExitCode,
            installerTimeoutMs,
            installerWillReturnExitCode,
            installerDoNothing,
            installerArgs,
            waitForDone,
            expectedCreatePackagesExitCode,
            logLevel,
            logPath,
            validatePackage);
    }

    /// <summary>
    /// The installer returns 1974 and 1974 is also the expected installer code, so creation must
    /// still exit with 0 and produce the files. The package name is test plus the case number, for
    /// example test3 for testNumber 3.
    /// </summary>
    public static void TestSuccessDifferentExitCode(int testNumber, string rootTestFolder)
    {
        Log.MethodParams(testNumber, rootTestFolder);
        var testFolder = Path.Combine(rootTestFolder, testNumber.ToString());
        var argFile = Path.Combine(testFolder, @"sample-arg-file.json");
        const PackageType type = PackageType.Vhd;
        var path = testFolder;
        const LogLevel logLevel = LogLevel;
        var logPath = testFolder;
        var packagesFile = Path.Combine(testFolder, @"PackagesFile.json");
        var name = "test" + testNumber;
        const int expectInstallerExitCode = 1974;
        const int installerWillReturnExitCode = 1974;
        const int installerTimeoutMs = 30000;
        const bool installerDoNothing = false;
        var installerArgs = Installer.InstallArgs(installerWillReturnExitCode, installerDoNothing);
        const bool waitForDone = true;
        const bool validatePackage = true;
        const int expectedCreatePackagesExitCode = 0;

        Test(
            testNumber,
            testFolder,
            argFile,
            CryptoType.Aes,
            "key",
            type,
            path,
            "http://localhost:9073",
            "test",
            "correct",
            packagesFile,
            name,
            20,
            "sample-installer.exe",
            expectInstallerExitCode,
            installerTimeoutMs,
            installerWillReturnExitCode,
            installerDoNothing,
            installerArgs,
            waitForDone,
            expectedCreatePackagesExitCode,
            logLevel,
            logPath,
            validatePackage);
    }

    /// <summary>
    /// Failure case: the installer returns 1973 while 1974 is expected, and the create step must
    /// exit with -3. Package validation is off.
    /// </summary>
    public static void TestFailedDifferentExitCode(int testNumber, string rootTestFolder)
    {
        Log.MethodParams(testNumber, rootTestFolder);
        var testFolder = Path.Combine(rootTestFolder, testNumber.ToString());
        var argFile = Path.Combine(testFolder, @"sample-arg-file.json");
        const PackageType type = PackageType.Vhd;
        var path = testFolder;
        const LogLevel logLevel = LogLevel;
        var logPath = testFolder;
        var packagesFile = Path.Combine(testFolder, @"PackagesFile.json");
        var name = "test" + testNumber;
        const int expectInstallerExitCode = 1974;
        const int installerWillReturnExitCode = 1973;
        const int installerTimeoutMs = 30000;
        const bool installerDoNothing = false;
        var installerArgs = Installer.InstallArgs(installerWillReturnExitCode, installerDoNothing);
        const bool waitForDone = true;
        const bool validatePackage = false;
        const int expectedCreatePackagesExitCode = -3;

        Test(
            testNumber,
            testFolder,
            argFile,
            CryptoType.Aes,
            "key",
            type,
            path,
            "http://localhost:9073",
            "test",
            "correct",
            packagesFile,
            name,
            20,
            "sample-installer.exe",
            expectInstallerExitCode,
            installerTimeoutMs,
            installerWillReturnExitCode,
            installerDoNothing,
            installerArgs,
            waitForDone,
            expectedCreatePackagesExitCode,
            logLevel,
            logPath,
            validatePackage);
    }

    /// <summary>
    /// Failure case: the expected and returned codes match at 1974, but the installer timeout is
    /// 5000 ms instead of the 30000 ms used by the other cases. The create step must exit with -3,
    /// and no package files are checked.
    /// </summary>
    public static void TestFailedTimeout(int testNumber, string rootTestFolder)
    {
        Log.MethodParams(testNumber, rootTestFolder);
        var testFolder = Path.Combine(rootTestFolder, testNumber.ToString());
        var argFile = Path.Combine(testFolder, @"sample-arg-file.json");
        const PackageType type = PackageType.Vhd;
        var path = testFolder;
        const LogLevel logLevel = LogLevel;
        var logPath = testFolder;
        var packagesFile = Path.Combine(testFolder, @"PackagesFile.json");
        var name = "test" + testNumber;
        const int expectInstallerExitCode = 1974;
        const int installerWillReturnExitCode = 1974;
        const int installerTimeoutMs = 5000;
        const bool installerDoNothing = false;
        var installerArgs = Installer.InstallArgs(installerWillReturnExitCode, installerDoNothing);
        const bool waitForDone = true;
        const bool validatePackage = false;
        const int expectedCreatePackagesExitCode = -3;

        Test(
            testNumber,
            testFolder,
            argFile,
            CryptoType.Aes,
            "key",
            type,
            path,
            "http://localhost:9073",
            "test",
            "correct",
            packagesFile,
            name,
            20,
            "sample-installer.exe",
            expectInstallerExitCode,
            installerTimeoutMs,
            installerWillReturnExitCode,
            installerDoNothing,
            installerArgs,
            waitForDone,
            expectedCreatePackagesExitCode,
            logLevel,
            logPath,
            validatePackage);
    }

    /// <summary>
    /// Shared body for the local-folder cases. It clears the case folder, writes the arg file
    /// without path credentials, writes the packages file, asks the primary service to create
    /// packages and checks that exit code, and then checks files if asked. A failed assertion
    /// throws out of the method, but only after Installer.Uninstall runs in the finally block.
    /// </summary>
    private static void Test(
        int testNumber,
        string testFolder,
        string argFile,
        CryptoType cryptoType,
        string cryptoKey,
        PackageType packageType,
        string path,
        string puAddress,
        string puUsername,
        string puPassword,
        string packagesFile,
        string name,
        int sizeGb,
        string installer,
        int expectedInstallerExitCode,
        int installerTimeoutMs,
        int installerWillReturnExitCode,
        bool installerDoNothing,
        string installerArgs,
        bool waitForDone,
        int expectedCreatePackagesExitCode,
        LogLevel logLevel,
        string logPath,
        bool validatePackage)
    {
        Log.MethodParams(testNumber);
        try
        {
            // Deleting first means ValidatePackage counts only files made during this run.
            if (Directory.Exists(testFolder))
            {
                Directory.Delete(testFolder, true);
            }

            // Both path credentials are null because every caller points path at the local case
            // folder.
            PrimaryClient.CreateArgFile(
                argFile,
                cryptoType,
                cryptoKey,
                packageType,
                path,
                null,
                null,
                puAddress,
                puUsername,
                puPassword,
                logLevel,
                logPath);

            PrimaryClient.AddPackagesFile(
                packagesFile,
                cryptoType,
                cryptoKey,
                name,
                sizeGb,
                installer,
                expectedInstallerExitCode,
                installerTimeoutMs,
                installerArgs,
                logLevel,
                logPath);

            PrimaryClient.CreatePackages(
                PrimaryAddress,
                packagesFile,
                argFile,
                cryptoType,
                cryptoKey,
                waitForDone,
                expectedCreatePackagesExitCode,
                logLevel,
                logPath);

            // Failure cases pass false here because their create step ends with -3.
            if (validatePackage)
            {
                ValidatePackage(
                    testFolder,
                    name,
                    installerDoNothing,
                    packageType);
            }
        }
        finally
        {
            // Uninstalls even when an earlier step threw, so the next case does not begin with
            // this case's install.
            Installer.Uninstall();
        }
    }

    /// <summary>
    /// Starts the four processes in order: CS mock, PU mock, primary, agent. Each logs to
    /// testFolder at Trace level. Nothing checks whether they are ready; the only wait is the fixed
    /// 5000 ms sleep at the end.
    /// </summary>
    public static void StandUp(string testFolder)
    {
        Log.MethodParams(testFolder);
        CsMockService.Start(LogLevel.Trace, testFolder);
        PuMockService.Start(LogLevel.Trace, testFolder);
        PrimaryService.Start(LogLevel.Trace, testFolder);
        AgentService.Start(LogLevel.Trace, testFolder);
        Thread.Sleep(5000);
    }

    /// <summary>
    /// Kills each process held by the static wrappers. A wrapper whose Start never ran holds null,
    /// which TryKill skips, and kill errors are swallowed there.
    /// </summary>
    public static void TearDown()
    {
        Log.MethodParams();
        CsMockService.Stop();
        PuMockService.Stop();
        AgentService.Stop();
        PrimaryService.Stop();
    }

    /// <summary>
    /// Clears the agents known to the primary service, then registers AgentAddress with no username
    /// or password, so each run starts from a known agent list. Both client calls must exit with 0.
    /// </summary>
    public static void Initialize(string testFolder)
    {
        Log.MethodParams(testFolder);
        PrimaryClient.ClearAgent(PrimaryAddress, LogLevel.Trace, testFolder);
        PrimaryClient.AddAgent(PrimaryAddress, AgentAddress, null, null, LogLevel.Trace, testFolder);
    }

    /// <summary>
    /// Each step has its own try/catch, so if uninstalling, deleting the folder or stopping one
    /// service throws, the error is logged and the later steps still run. The folder is deleted
    /// before the services are stopped.
    /// </summary>
    public static void Cleanup(string testFolder, bool noTestCleanup)
    {
        Log.MethodParams(testFolder, noTestCleanup);

        try
        {
            Installer.Uninstall();
        }
        catch (Exception ex)
        {
            Log.Warn($"uninstaller error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
        }

        try
        {
            // With noTestCleanup true the folder and its logs stay on disk for inspection.
            if (!noTestCleanup && Directory.Exists(testFolder))
            {
                Directory.Delete(testFolder, true);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"delete test folder error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
        }

        try
        {
            CsMockService.Stop();
        }
        catch (Exception ex)
        {
            Log.Warn($"stop cs mock service error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
        }

        try
        {
            AgentService.Stop();
        }
        catch (Exception ex)
        {
            Log.Warn($"stop agent service error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
        }

        try
        {
            PrimaryService.Stop();
        }
        catch (Exception ex)
        {
            Log.Warn($"stop primary service error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
        }

        try
        {
            PuMockService.Stop();
        }
        catch (Exception ex)
        {
            Log.Warn($"stop pu mock service error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Checks the output of a successful build: exactly one image file, one .package.xml and one
    /// .package.ico, each named with the package name and an underscore, searched in all subfolders
    /// of testFolder. If installerDoNothing is true, nothing is asserted.
    /// </summary>
    public static void ValidatePackage(string testFolder, string name, bool installerDoNothing, PackageType packageType)
    {
        Log.MethodParams(testFolder, name, installerDoNothing);

        // Any type other than Vhd maps to .vhdx. For name test1 with Vhd, the patterns are
        // test1_*.vhd, test1_*.package.xml and test1_*.package.ico.
        var vhdExtension = packageType == PackageType.Vhd ? ".vhd" : ".vhdx";
        var vhdFiles = Directory.GetFiles(testFolder, name + "_*" + vhdExtension, SearchOption.AllDirectories);
        var packageXmlFiles = Directory.GetFiles(testFolder, name + "_*.package.xml", SearchOption.AllDirectories);
        var packageIcoFiles = Directory.GetFiles(testFolder, name + "_*.package.ico", SearchOption.AllDirectories);

        if (!installerDoNothing)
        {
            // The count must be exactly one, so extra matches fail the check just as a missing
            // file does.
            Util.AssertIsTrue(vhdFiles.Length == 1, $"vhdFiles.Length == 1, not {vhdFiles.Length}");
            Util.AssertIsTrue(packageXmlFiles.Length == 1, $"packageXmlFiles.Length == 1, not {packageXmlFiles.Length}");
            Util.AssertIsTrue(packageIcoFiles.Length == 1, $"packageIcoFiles.Length == 1, not {packageIcoFiles.Length}");
        }

        // FirstOrDefault gives null when nothing matched, and File.Exists(null) returns false, so
        // the checks below fail with an empty path in the message.
        var vhdFile = vhdFiles.FirstOrDefault();
        var xmlFile = packageXmlFiles.FirstOrDefault();
        var icoFile = packageIcoFiles.FirstOrDefault();

        if (!installerDoNothing)
        {
            Util.AssertIsTrue(File.Exists(vhdFile), "vhdFile : " + vhdFile);
            Util.AssertIsTrue(File.Exists(xmlFile), "xmlFile : " + xmlFile);
            Util.AssertIsTrue(File.Exists(icoFile), "icoFile : " + icoFile);
        }
    }
}

/*
 * Carries out the installer commands: extracting bundled content, installing the base files,
 * installing a primary or agent service on top of them, and uninstalling. InstallPrimary and
 * InstallAgent each run Uninstall and then call Install. Install runs Uninstall again before it
 * lays down the runtimes, files, registry entries and Add/Remove Programs entry, and only after
 * that do the callers install and start their own service. Each install method catches any
 * failure, runs a cleanup uninstall and rethrows, and a finally block deletes the temp folder. The
 * private helpers resolve paths by defaulting null inputs and expanding environment variables, and
 * Uninstall tolerates each failing step through TryWarn.
 */
using System.Reflection;
using System.ServiceProcess;

using garretec.log;
using garretec.system.console_app;
using garretec.system.installer;
using garretec.system.reflection;

using Microsoft.Win32;

#nullable enable

namespace obdetia_installer;

public static class Installer
{
    /// <summary>
    /// This name is used as the registry key name, the Add/Remove Programs name and the base of the
    /// display name. UninstallPath reads the install folder back from the registry under this name.
    /// </summary>
    internal const string AppName = "FlexApp Packaging Automation";
    /// <summary>
    /// This relative folder is appended to Program Files (or /opt) for the default install path.
    /// With a -install suffix it is appended to the temp root for the default temp path.
    /// </summary>
    private static readonly string DefaultFolder = Path.Combine("Renvetor Labs", "FlexApp Packaging Automation");

    /// <summary>
    /// Extracts the three bundled content sets into path, which defaults to the current directory.
    /// Nothing is installed or registered.
    /// </summary>
    public static void Extract(string? path)
    {
        Log.MethodParams(path);

        //
        // setup paths
        //
        if (path is null)
        {
            path = Directory.GetCurrentDirectory();
        }

        //
        // ensure things are setup properly
        //
        path = Environment.ExpandEnvironmentVariables(path);

        //
        // extract files
        //
        Internal.FileSystemContent.Extract(path);
        Internal.DotNetHostingContent.Extract(path);
        Internal.DotNetDesktopRuntimeContent.Extract(path);
    }

    //
    // returns whether reboot warning is needed or not
    //
    public static bool Install(string? subName, string? path, string? temp, bool? acceptEula, LogLevel? logLevel, string? logPath)
    {
        // subName only changes the Add/Remove Programs display name. A true result means a reboot
        // warning was logged. True is also returned when the EULA was not accepted, and Program
        // maps both cases to exit code 1.
        Log.MethodParams(subName, path, temp, acceptEula, logLevel, logPath);

        //
        // must accept eula
        //
        if (!(acceptEula ?? false))
        {
            // A null AcceptEula counts as not accepted, and the method returns before touching the
            // system or entering the try, so the temp folder is not deleted either.
            Log.Error("YOU MUST ACCEPT THE EULA VIA FLAG /AcceptEula IN ORDER TO INSTALL");
            Log.Error("EXTRACT THE EULA VIA EXE COMMAND 'obdetia-installer.exe EULA /Path <folder>'");
            return true;
        }

        //
        // network
        //
        if (path?.StartsWith(@"\\") is true)
        {
            // Paths starting with two backslashes (network shares) are refused before anything is
            // uninstalled.
            throw new Exception(@"path cannot start with \\");
        }

        //
        // setup paths
        //
        var installPath = InstallPath(path);
        // temp is reassigned so that the finally block deletes the resolved folder, not the
        // caller's raw string.
        temp = TempPath(temp);

        Log.Debug("installPath : " + installPath);
        Log.Debug("temp        : " + temp);

        //
        // assert
        //
        if (string.IsNullOrEmpty(installPath))
        {
            // This fires only when the caller passes an empty string, because InstallPath replaces
            // null with the default folder.
            throw new ArgumentException($"{nameof(installPath)} cannot be null or empty");
        }

        if (string.IsNullOrEmpty(temp))
        {
            throw new ArgumentException($"{nameof(temp)} cannot be null or empty");
        }

        //
        // try to install
        //
        try
        {
            Log.Info("RUNNING UNINSTALL BEFORE INSTALL");

            // Clears any earlier install without starting the cleanup script. Its reboot warning
            // is carried into warning2.
            var warning1 = Uninstall(path, logLevel, logPath, runCleanup: false, null, null, null);

            Log.Info("UNINSTALL BEFORE INSTALL COMPLETED");

            // Both runtimes are installed from the temp folder before the application files.
            Internal.DotNetHostingContent.Install(temp);
            Internal.DotNetDesktopRuntimeContent.Install(temp);

            // The non-short-circuit | keeps FileSystemContent.Install running even when the
            // earlier uninstall already warned. With || the file install would be skipped in that
            // case.
            var warning2 = warning1 | Internal.FileSystemContent.Install(installPath, temp);

            Internal.RegistryContent.Install(installPath, AppName);

            // include subname in displayname if provided
            var displayName = AppName;
            if (subName is not null)
                displayName += " " + subName;

            // For example, Install("Agent", ...) registers a display name of AppName followed by "
            // Agent", while the name argument stays AppName.
            AddRemovePrograms.Add(
                installPath,
                AppName,
                Assembly.GetEntryAssembly()!,
                displayName: displayName);

            if (warning2)
            {
                LogWarning();
            }

            return warning2;
        }

        //
        // error
        //
        catch (Exception ex)
        {
            Log.Error($"error : {ex.GetType().Name} {ex.Message} {ex.StackTrace}");

            //
            // uninstall
            //
            Log.Error("an error occurred during install, will now attempt to cleanup/uninstall");

            // The cleanup uninstall passes runCleanup true so the cleanup script is started. Then
            // the original exception is rethrown with its stack intact.
            Uninstall(installPath, logLevel, logPath, runCleanup: true, null, null, null);

            throw; // repass along the exception after attempted cleanup/uninstall
        }

        //
        // always cleanup temp files
        //
        finally
        {
            try
            {
                if (Directory.Exists(temp))
                {
                    // The recursive delete runs whether the try returned or threw. Errors are
                    // swallowed so they cannot replace the result or the original exception.
                    Directory.Delete(temp, true);
                }
            }
            catch
            {
                // ignore errors
            }
        }
    }

    /// <summary>
    /// Locates the install through UninstallPath and, if one is found, removes the services, the
    /// Add/Remove Programs entry, the registry data and the files. Each step is wrapped in TryWarn,
    /// so one failure is logged and the remaining steps still run. Returns true only when
    /// FileSystemContent.Uninstall reports that a reboot is needed. A missing install returns false
    /// without doing anything. primaryAddress and the primary credentials are passed only to the
    /// agent step.
    /// </summary>
    public static bool Uninstall(string? path, LogLevel? logLevel, string? logPath, bool runCleanup, string? primaryAddress, string? primaryUsername, string? primaryPassword)
    {
        // Passwords appear in the log only as the Mask placeholder.
        Log.MethodParams(path, logLevel, logPath, runCleanup, primaryAddress, primaryUsername, Mask(primaryPassword));

        //
        // try to figure out where installed
        //
        var uninstallPath = UninstallPath(path);

        //
        // assert
        //
        if (string.IsNullOrEmpty(uninstallPath))
        {
            // With no install found, nothing is attempted, so the pre-install uninstall on a fresh
            // machine changes nothing.
            Log.Warn("unable to find where application is installed, will not attempt uninstall");
            return false;
        }

        Log.Info("   uninstalling from '" + uninstallPath + "'");

        //
        // uninstall
        //
        var warning = false;

        // Each service uninstall runs even if an earlier one threw, because TryWarn logs and
        // swallows the exception.
        TryWarn(() => Internal.ServiceContent.ContainerService.Uninstall());

        TryWarn(() => Internal.ServiceContent.BrisatecProcInfoService.Uninstall());

        TryWarn(() => Internal.ServiceContent.Primary.Uninstall(uninstallPath, logLevel, logPath));

        TryWarn(() => Internal.ServiceContent.Agent.Uninstall(uninstallPath, logLevel, logPath, primaryAddress, primaryUsername, primaryPassword));

        TryWarn(() => AddRemovePrograms.Uninstall(AppName));

        TryWarn(() => Internal.RegistryContent.Uninstall(AppName));

        if (runCleanup)
        {
            TryWarn(() => Cleanup.RunAsync(
                // even though using restart for delay in cleanup.bat, on windows
                // that still doesn't effectively delay the initial check to see
                // if the executable is still in use via task list / running processes
                // therefore use "wrench" delay here to  make sure if self is in install
                // folder, that it moves on before cleanup.bat tries to remove files
                typeof(Program).Assembly.GetName().Name!, uninstallPath, waitInMs: 2000));
        }

        // Only this step sets warning. If it throws, warning stays false and only the TryWarn log
        // line remains.
        TryWarn(() => warning = Internal.FileSystemContent.Uninstall(uninstallPath, AppName));

        if (warning)
        {
            LogWarning();
        }

        return warning;
    }
    /// <summary>
    /// Returns 0 on success and 1 when the EULA was not accepted. Other failures throw after a
    /// cleanup uninstall. A reboot warning is logged but does not change the exit code.
    /// </summary>
    public static int InstallPrimary(string? path, string? temp, string? port, string? serviceUsername, string? servicePassword, LogLevel? serviceLogLevel, string? serviceLogPath, string? primaryUsername, string? primaryPassword, bool? noAuth, string? certificateFile, string? certificatePassword, bool? acceptEula, LogLevel? logLevel, string? logPath)
    {
        Log.MethodParams(path, temp, port, serviceUsername, Mask(servicePassword), serviceLogLevel, serviceLogPath, primaryUsername, Mask(primaryPassword), noAuth, certificateFile, Mask(certificatePassword), acceptEula, logLevel, logPath);

        //
        // must accept eula
        //
        if (!(acceptEula ?? false))
        {
            Log.Error("YOU MUST ACCEPT THE EULA VIA FLAG /AcceptEula IN ORDER TO INSTALL");
            Log.Error("EXTRACT THE EULA VIA EXE COMMAND 'obdetia-installer.exe EULA /Path <folder>'");
            return 1;
        }

        //
        // network
        //
        if (path?.StartsWith(@"\\") is true)
        {
            throw new Exception(@"path cannot start with \\");
        }

        //
        // assert
        //
        if (noAuth is not true)
        {
            // Credentials are checked unless NoAuth is explicitly true, so null and false both
            // require a primary username and password.
            if (string.IsNullOrEmpty(primaryUsername) || string.IsNullOrEmpty(primaryPassword))
            {
                throw new Exception($"{nameof(primaryUsername)} and {nameof(primaryPassword)} are required");
            }
        }

        //
        // setup paths
        //
        var installPath = InstallPath(path);
        temp = TempPath(temp);

        Log.Debug("installPath : " + installPath);
        Log.Debug("temp        : " + temp);

        //
        // assert
        //
        if (string.IsNullOrEmpty(installPath))
        {
            throw new ArgumentException($"{nameof(path)} cannot be null or empty");
        }

        if (string.IsNullOrEmpty(temp))
        {
            throw new ArgumentException($"{nameof(temp)} cannot be null or empty");
        }

        //
        // try to install
        //
        try
        {
            Log.Info("RUNNING UNINSTALL BEFORE INSTALL");

            // Runs with the raw path rather than installPath. Install below performs its own
            // uninstall pass as well.
            var warning1 = Uninstall(path, logLevel, logPath, runCleanup: false, null, null, null);

            Log.Info("UNINSTALL BEFORE INSTALL COMPLETED");

            // | rather than || makes Install run even if the first uninstall warned. Install
            // receives the already resolved installPath and temp, with subName "Primary".
            var warning2 = warning1 | Install("Primary", installPath, temp, acceptEula, logLevel, logPath);

            Internal.ServiceContent.Primary.Install(
                installPath,
                temp,
                port: port,
                serviceUsername: serviceUsername,
                servicePassword: servicePassword,
                serviceLogLevel: serviceLogLevel,
                serviceLogPath: serviceLogPath,
                primaryUsername: primaryUsername,
                primaryPassword: primaryPassword,
                noAuth: noAuth,
                certificateFile: certificateFile,
                certificatePassword: certificatePassword,
                logLevel: logLevel,
                logPath: logPath);

            // The service is started only after its install call returns. An exception from either
            // call lands in the catch and triggers the cleanup uninstall.
            Internal.ServiceContent.Primary.Start();

            if (warning2)
            {
                LogWarning();
            }

            return 0;
        }

        //
        // error
        //
        catch (Exception ex)
        {
            Log.Error($"error : {ex.GetType().Name} {ex.Message} {ex.StackTrace}");

            //
            // uninstall
            //
            Log.Error("an error occurred during install primary, will now attempt to cleanup/uninstall");

            Uninstall(path, logLevel, logPath, runCleanup: true, null, null, null);

            throw; // repass along the exception after attempted cleanup/uninstall
        }

        //
        // always cleanup temp files
        //
        finally
        {
            try
            {
                if (Directory.Exists(temp))
                {
                    Directory.Delete(temp, true);
                }
            }
            catch
            {
                // ignore errors
            }
        }
    }

    /// <summary>
    /// Follows the same flow as InstallPrimary, using agent credentials, an optional license file
    /// and an additional container service. Returns 0 on success or 1 when the EULA was not
    /// accepted.
    /// </summary>
    public static int InstallAgent(string? path, string? temp, string? port, string? serviceUsername, string? servicePassword, LogLevel? serviceLogLevel, string? serviceLogPath, string? agentUsername, string? agentPassword, bool? noAuth, string? certificateFile, string? certificatePassword, string? primaryAddress, string? primaryUsername, string? primaryPassword, bool? skipOptimizations, bool? skipRuntimes, string? fa1LicenseFile, bool? acceptEula, LogLevel? logLevel, string? logPath)
    {
        Log.MethodParams(path, temp, port, serviceUsername, Mask(servicePassword), serviceLogLevel, serviceLogPath, agentUsername, Mask(agentPassword), noAuth, certificateFile, Mask(certificatePassword), primaryAddress, primaryUsername, Mask(primaryPassword), skipOptimizations, skipRuntimes, fa1LicenseFile, acceptEula, logLevel, logPath);

        //
        // must accept eula
        //
        if (!(acceptEula ?? false))
        {
            Log.Error("YOU MUST ACCEPT THE EULA VIA FLAG /AcceptEula IN ORDER TO INSTALL");
            Log.Error("EXTRACT THE EULA VIA EXE COMMAND 'obdetia-installer.exe EULA /Path <folder>'");
            return 1;
        }

        //
        // network
        //
        if (path?.StartsWith(@"\\") is true)
        {
            throw new Exception(@"path cannot start with \\");
        }

        //
        // assert
        //
        if (noAuth is not true)
        {
            // Agent credentials are required unless NoAuth is true. The primary address and
            // credentials are not checked here.
            if (string.IsNullOrEmpty(agentUsername) || string.IsNullOrEmpty(agentPassword))
            {
                throw new Exception($"{nameof(agentUsername)} and {nameof(agentPassword)} are required");
            }
        }

        //
        // setup paths
        //
        var installPath = InstallPath(path);
        temp = TempPath(temp);

        Log.Debug("installPath : " + installPath);
        Log.Debug("temp        : " + temp);

        //
        // assert
        //
        if (string.IsNullOrEmpty(installPath))
        {
            throw new ArgumentException($"{nameof(path)} cannot be null or empty");
        }

        if (string.IsNullOrEmpty(temp))
        {
            throw new ArgumentException($"{nameof(temp)} cannot be null or empty");
        }

        //
        // try to auto-configure fa1 license file if not passed along
        //
        if (string.IsNullOrEmpty(fa1LicenseFile))
        {
            // With no license file given, a file with this fixed name beside the executable is
            // used if it exists; otherwise none is passed. A null BaseDirectory falls back to
            // empty, which makes the name relative to the current directory.
            fa1LicenseFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "flexapp_one.lic");
            if (!File.Exists(fa1LicenseFile))
            {
                fa1LicenseFile = null;
            }
        }

        //
        // try to install
        //
        try
        {
            Log.Info("RUNNING UNINSTALL BEFORE INSTALL");

            // Passes the primary address and credentials so that the agent step of Uninstall
            // receives them.
            var warning1 = Uninstall(installPath, logLevel, logPath, runCleanup: false, primaryAddress, primaryUsername, primaryPassword);

            Log.Info("UNINSTALL BEFORE INSTALL COMPLETED");

            var warning2 = warning1 | Install("Agent", installPath, temp, acceptEula, logLevel, logPath);

            // The container service is installed before the agent service, and Uninstall removes
            // it first.
            Internal.ServiceContent.ContainerService.Install(installPath);

            Internal.ServiceContent.Agent.Install(
                installPath,
                temp,
                port: port,
                serviceUsername: serviceUsername,
                servicePassword: servicePassword,
                serviceLogLevel: serviceLogLevel,
                serviceLogPath: serviceLogPath,
                agentUsername: agentUsername,
                agentPassword: agentPassword,
                noAuth: noAuth,
                certificateFile: certificateFile,
                certificatePassword: certificatePassword,
                primaryAddress: primaryAddress,
                primaryUsername: primaryUsername,
                primaryPassword: primaryPassword,
                skipOptimizations: skipOptimizations,
                skipRuntimes: skipRuntimes,
                fa1LicenseFile: fa1LicenseFile,
                logLevel: logLevel,
                logPath: logPath);

            Internal.ServiceContent.Agent.Start();

            if (warning2)
            {
                LogWarning();
            }

            return 0;
        }

        //
        // error
        //
        catch (Exception ex)
        {
            Log.Error($"error : {ex.GetType().Name} {ex.Message} {ex.StackTrace}");

            //
            // uninstall
            //
            Log.Error("an error occurred during install primary, will now attempt to cleanup/uninstall");

            Uninstall(path, logLevel, logPath, runCleanup: true, primaryAddress, primaryUsername, primaryPassword);

            throw; // repass along the exception after attempted cleanup/uninstall
        }

        //
        // always cleanup temp files
        //
        finally
        {
            try
            {
                if (Directory.Exists(temp))
                {
                    Directory.Delete(temp, true);
                }
            }
            catch
            {
                // ignore errors
            }
        }
    }

    /// <summary>
    /// Returns path as given or, when path is null, DefaultFolder under Program Files (on Windows)
    /// or /opt, with environment variables expanded. For example, %ProgramFiles%\X becomes the real
    /// folder. ExpandEnvironmentVariables never returns null, so the result is not null.
    /// </summary>
    private static string? InstallPath(string? path)
    {
        Log.MethodParams(path);

        //
        // default
        //
        var result = path ?? Path.Combine(
            ProgramFiles(Environment.SpecialFolder.ProgramFiles), DefaultFolder);

        //
        // expand environment
        //
        result = Environment.ExpandEnvironmentVariables(result);

        Log.Debug("   result : " + result);

        return result;
    }

    /// <summary>
    /// Picks the first existing folder in this order: the path recorded in the registry, the
    /// default under Program Files, the default under Program Files (x86), then the caller's path.
    /// Returns null if none exists. A recorded or default install therefore wins over /Path.
    /// </summary>
    private static string? UninstallPath(string? path)
    {
        Log.MethodParams(path);

        //
        // first look in the registry
        //

        // registry
        var valuePrimary = Internal.RegistryContent.GetPath(AppName);
        // A missing registry value becomes an empty string, for which Directory.Exists is false,
        // so the search moves on.
        valuePrimary = Environment.ExpandEnvironmentVariables(valuePrimary ?? "");
        var existsPrimary = Directory.Exists(valuePrimary);

        // program files
        var valueSystem32 = Path.Combine(
                ProgramFiles(Environment.SpecialFolder.ProgramFiles), DefaultFolder
            );
        valueSystem32 = Environment.ExpandEnvironmentVariables(valueSystem32);
        var existsSystem32 = Directory.Exists(valueSystem32);

        // program files (x86)
        var valueSysWow64 = Path.Combine(
                ProgramFiles(Environment.SpecialFolder.ProgramFilesX86), DefaultFolder
            );
        // Off Windows, ProgramFiles returns /opt for both folder kinds, so this repeats the
        // previous check.
        valueSysWow64 = Environment.ExpandEnvironmentVariables(valueSysWow64);
        var existsSysWow64 = Directory.Exists(valueSysWow64);

        //
        // if not found, use passed path
        //
        path = Environment.ExpandEnvironmentVariables(path ?? "");
        var existsPath = Directory.Exists(path);

        // find out
        string? result = null;

        if (existsPrimary)
        {
            result = valuePrimary;
        }
        else if (existsSystem32)
        {
            result = valueSystem32;
        }
        else if (existsSysWow64)
        {
            result = valueSysWow64;
        }
        else if (existsPath)
        {
            result = path;
        }

        result = result == null ? null : Environment.ExpandEnvironmentVariables(result);

        Log.Debug("   result : " + result);

        return result;
    }

    /// <summary>
    /// Returns temp as given or, when temp is null, DefaultFolder plus -install under %temp% on
    /// Windows or under the system temp path elsewhere, expanded. The install methods delete this
    /// folder recursively afterwards, so a caller-supplied /Temp folder loses its contents.
    /// </summary>
    private static string? TempPath(string? temp)
    {
        Log.MethodParams(temp);

        //
        // default
        //
        var result = temp ?? Path.Combine(OperatingSystem.IsWindows() ? @"%temp%" : Path.GetTempPath(), $@"{DefaultFolder}-install");

        //
        // expand environment
        //
        result = Environment.ExpandEnvironmentVariables(result);

        // This extra line appears only when defaulting or expansion changed the value.
        if (result != temp)
        {
            Log.Debug("   temp : " + result);
        }

        Log.Debug("   result : " + result);

        return result;
    }

    /// <summary>
    /// Program Files (or its x86 twin) on Windows; /opt elsewhere, which has neither.
    /// </summary>
    private static string ProgramFiles(Environment.SpecialFolder folder)
    {
        return OperatingSystem.IsWindows() ? Environment.GetFolderPath(folder) : "/opt";
    }

    /// <summary>
    /// Lets logs show whether a secret was supplied (fixed asterisks) or omitted (null) without
    /// revealing its value.
    /// </summary>
    private static string? Mask(string? secret)
    {
        return secret is null ? null : "********";
    }

    /// <summary>
    /// Runs one uninstall step and turns any exception into a warning log line, so Uninstall goes
    /// on to the next step.
    /// </summary>
    private static void TryWarn(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.Warn("warning : " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>
    /// Called when a step reported that its changes need a reboot to finish.
    /// </summary>
    private static void LogWarning()
    {
        Log.Warn("--------------------------------------------------------------------------");
        Log.Warn("UNINSTALLS AND UPGRADES REQUIRE A REBOOT IN ORDER TO BE PROPERLY COMPLETED");
        Log.Warn("--------------------------------------------------------------------------");
    }
}

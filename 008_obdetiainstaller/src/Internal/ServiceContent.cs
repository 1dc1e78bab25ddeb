/*
 * Installs, uninstalls and starts Windows services by running each service's own executable, or by
 * calling the Service helper class directly. The Primary and Agent classes turn their parameters
 * into a command line of /Key "value" switches, plus a copy with password values replaced by xxx
 * for logging. Both are handed to InstallService or UninstallService. Those helpers check the
 * service's installed state before and after running the executable through ProcessRun, which
 * writes the child's output to the debug log and returns its exit code. The container-service and
 * proc-info uninstalls skip the executable and clean up related services, driver files or a
 * registry key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using garretec.log;
using garretec.system.service_process;
using Microsoft.Win32;

#nullable enable

namespace obdetia_installer.Internal
{
    /// <summary>
    /// Static container grouping one nested class per service; callers pick the nested class and
    /// call Install, Uninstall or Start, and the private helpers at the bottom do the shared work.
    /// </summary>
    internal static class ServiceContent
    {
        #region warning disabled for unused members

        // ReSharper disable UnusedMember.Local
        // ReSharper disable UnusedParameter.Local
        // ReSharper disable UnusedMember.Global
        // ReSharper disable UnusedParameter.Global

        #endregion

        internal static class Primary
        {
            /// <summary>
            /// Name checked with Service.IsInstalled before and after the executable runs; it must
            /// match the name the executable registers, otherwise InstallService throws after a
            /// zero exit code.
            /// </summary>
            internal const string ServiceName = "lw-primary-service";
            internal const string ServiceExe = "primary-service.exe";

            // ReSharper disable once InconsistentNaming - appropriate parameter naming
            public static void Install(string path, string temp, string port, string? serviceUsername, string? servicePassword, garretec.log.LogLevel? serviceLogLevel, string? serviceLogPath,
             string primaryUsername, string primaryPassword,
             bool? noAuth, string? certificateFile, string? certificatePassword, // overlap with agent but can't be avoided
              LogLevel? logLevel, string? logPath
         )
            {
                // Each password is logged as xxx when given and as null when not, so the log still
                // shows whether a secret was supplied without revealing it.
                Log.MethodParams(path, temp, port, serviceUsername, servicePassword == null ? null : "xxx", serviceLogLevel, serviceLogPath,
                primaryUsername, primaryPassword == null ? null : "xxx", certificateFile, certificatePassword == null ? null : "xxx", logLevel, logPath);

                // The executable is expected directly inside the install folder; ProcessRun throws
                // if it is not there.
                var file               = Path.Combine(path, ServiceExe);
                var args               = "install";
                // Both strings grow in step; only args reaches the process, while
                // argsFormattedError is only logged by InstallService.
                var argsFormattedError = "install";

                // Nullable bools and enums become strings through ToString, so noAuth true is sent
                // as "True" and a null noAuth is omitted entirely.
                var keyValuePairs = new Dictionary<string, string?>
                {
                    { "Port", port },
                    { "ServiceUsername", serviceUsername },
                    { "ServicePassword", servicePassword },
                    { "ServiceLogLevel", serviceLogLevel?.ToString() },
                    { "ServiceLogPath", serviceLogPath },
                    { "PrimaryUsername", primaryUsername },
                    { "PrimaryPassword", primaryPassword },
                    { "NoAuth", noAuth?.ToString() },
                    { "CertificateFile", certificateFile },
                    { "CertificatePassword", certificatePassword },
                    { "LogLevel", logLevel?.ToString() },
                    { "LogPath", logPath }
                };

                foreach (var keyValuePair in keyValuePairs)
                {
                    // Null and empty values produce no switch, so the service executable falls
                    // back to its own handling for anything not supplied.
                    if (!string.IsNullOrEmpty(keyValuePair.Value))
                    {
                        // Any key containing "password" in any letter case is masked; here that
                        // catches ServicePassword, PrimaryPassword and CertificatePassword. For
                        // example, PrimaryPassword "pw" adds /PrimaryPassword "pw" to args and
                        // /PrimaryPassword "xxx" to the logged copy.
                        var isSecret = keyValuePair.Key.Contains("password", StringComparison.InvariantCultureIgnoreCase);
                        argsFormattedError += isSecret ? $" /{keyValuePair.Key} \"xxx\"" : $" /{keyValuePair.Key} \"{keyValuePair.Value}\"";
                        args               += $" /{keyValuePair.Key} \"{keyValuePair.Value}\"";
                    }
                }

                InstallService(ServiceName, file, argsFormattedError, args);
            }

            /// <summary>
            /// No secrets are passed on uninstall, so the same string serves as both the masked and
            /// the real argument list.
            /// </summary>
            public static void Uninstall(string path, garretec.log.LogLevel? logLevel, string? logPath)
            {
                Log.MethodParams(path, logLevel, logPath);

                var file           = Path.Combine(path, ServiceExe);
                var uninstallParam = "Uninstall";

                // The log level is tested only for null, while the log path must also be non-empty
                // before a switch is added.
                if (logLevel != null) uninstallParam += $" /LogLevel \"{logLevel}\"";
                if (!string.IsNullOrEmpty(logPath)) uninstallParam += $" /LogPath \"{logPath}\"";

                UninstallService(ServiceName, file, uninstallParam, uninstallParam);
            }

            /// <summary>
            /// Does nothing if the service is not installed, and throws if it has not reached
            /// Running within the wait passed in StartService.
            /// </summary>
            public static void Start()
            {
                Log.MethodParams();
                StartService(ServiceName);
            }
        }

        /// <summary>
        /// Same install pattern as Primary, with extra switches for agent credentials, the primary
        /// connection, optional setup steps and a license file.
        /// </summary>
        public static class Agent
        {
            internal const string ServiceName = "lw-agent-service";
            internal const string ServiceExe  = "agent-service.exe";

            // ReSharper disable once InconsistentNaming - appropriate parameter naming
            public static void Install(string path, string temp, string port, string? serviceUsername, string? servicePassword, garretec.log.LogLevel? serviceLogLevel, string? serviceLogPath,
             string agentUsername, string? agentPassword,
             bool? noAuth, string? certificateFile, string? certificatePassword,
              string? primaryAddress, string? primaryUsername, string? primaryPassword,
          bool? skipOptimizations, bool? skipRuntimes, // optional because 'standalone agent' who's using this installer to install
          string? fa1LicenseFile, // only used if license file required
         garretec.log.LogLevel? logLevel, string? logPath
      )
            {
                Log.MethodParams(path, temp, port, serviceUsername, servicePassword == null ? null : "xxx", serviceLogLevel, serviceLogPath,
                agentUsername, agentPassword == null ? null : "xxx",
                noAuth, certificateFile, certificatePassword == null ? null : "xxx",
                primaryAddress, primaryUsername, primaryPassword == null ? null : "xxx",
                skipOptimizations, skipRuntimes,
                fa1LicenseFile,
                logLevel, logPath
                );

                var file               = Path.Combine(path, ServiceExe);
                var args               = "install";
                var argsFormattedError = "install";

                // Every value that is null or empty is left out of the command line; the bool
                // flags are sent as "True" or "False" only when they are given.
                var keyValuePairs = new Dictionary<string, string?>
         {
          { "Port", port},
          { "ServiceUsername", serviceUsername}, { "ServicePassword", servicePassword}, { "ServiceLogLevel", serviceLogLevel?.ToString()}, { "ServiceLogPath", serviceLogPath},
          { "AgentUsername", agentUsername}, { "AgentPassword", agentPassword},
          { "NoAuth", noAuth?.ToString()}, { "CertificateFile", certificateFile}, { "CertificatePassword", certificatePassword},
          { "PrimaryAddress", primaryAddress}, { "PrimaryUsername", primaryUsername}, { "PrimaryPassword", primaryPassword},
          { "SkipOptimizations", skipOptimizations?.ToString()}, { "SkipRuntimes", skipRuntimes?.ToString()},
          { "Fa1LicenseFile", fa1LicenseFile},
          { "LogLevel", logLevel?.ToString()}, { "LogPath", logPath}
         };

                foreach (var keyValuePair in keyValuePairs)
                    if (!string.IsNullOrEmpty(keyValuePair.Value))
                    {
                        // AgentPassword, ServicePassword, CertificatePassword and PrimaryPassword
                        // all match the case-insensitive test and are masked in the logged copy.
                        var isSecret = keyValuePair.Key.Contains("password", StringComparison.InvariantCultureIgnoreCase);
                        argsFormattedError += isSecret ? $" /{keyValuePair.Key} \"xxx\"" : $" /{keyValuePair.Key} \"{keyValuePair.Value}\"";
                        args               += $" /{keyValuePair.Key} \"{keyValuePair.Value}\"";
                    }

                InstallService(ServiceName, file, argsFormattedError, args);
            }

            // ReSharper disable once InconsistentNaming - appropriate parameter naming
            public static void Uninstall(string path,
             garretec.log.LogLevel? logLevel, string? logPath,
              string? primaryAddress, string? primaryUsername, string? primaryPassword)
            {
                // Only the path and logging settings are written to the method log, so the primary
                // credentials never appear there.
                Log.MethodParams(path, logLevel, logPath);

                var file = Path.Combine(path, ServiceExe);
                var args = "Uninstall";
                // Unlike Install, these checks test only for null, so an empty string still
                // produces a switch with empty quotes.
                if (primaryAddress != null) args            += $" /PrimaryAddress \"{primaryAddress}\"";
                if (primaryUsername != null) args           += $" /PrimaryUsername \"{primaryUsername}\"";
                // The masked copy is taken before the password is appended, so the two strings
                // differ only in the password switch.
                var argsFormattedError = args;
                if (primaryPassword != null)
                {
                    args               += $" /PrimaryPassword \"{primaryPassword}\"";
                    argsFormattedError += " /PrimaryPassword \"xxx\"";
                }

                // Logging switches hold no secrets and are appended identically to both strings
                // after the primary switches.
                var optional = "";
                if (logLevel != null) optional += $" /LogLevel \"{logLevel}\"";
                if (!string.IsNullOrEmpty(logPath)) optional += $" /LogPath \"{logPath}\"";
                args               += optional;
                argsFormattedError += optional;

                UninstallService(ServiceName, file, argsFormattedError, args);
            }

            public static void Start()
            {
                Log.MethodParams();
                StartService(ServiceName);
            }
        }

        /// <summary>
        /// Installs from an architecture-specific subfolder. Uninstalls through the Service class
        /// and then removes a fixed list of related services and driver files.
        /// </summary>
        internal static class ContainerService
        {
            internal const string ServiceName = "BrisatecContainerService";
            internal const string ServiceExe  = "VirtFsService.exe";

            public static void Install(string path)
            {
                Log.MethodParams(path);

                // The subfolder is chosen by the operating system's bitness, not the process's, so
                // a 32-bit installer on 64-bit Windows still picks x64.
                var file = Path.Combine(Path.Combine(Path.Combine(path, "FlexApp\\ContainerService"),
                 Environment.Is64BitOperatingSystem
                  ? "x64"
                  : "x86"), ServiceExe);
                var args = "/install";
                InstallService(ServiceName, file, args, args);
            }

            /// <summary>
            /// Does not run the service executable; the service and its related services are
            /// removed through the Service class instead.
            /// </summary>
            public static void Uninstall()
            {
                Log.MethodParams();

                // Returning here also skips the related services and driver files below, so they
                // are only cleaned up while the main service is still registered.
                if (!Service.IsInstalled(ServiceName))
                {
                    Log.Debug("will not uninstall, service 'BrisatecContainerService' it is not currently installed");
                    return;
                }

                // This call is not wrapped in TryWarn, so if it throws, none of the related
                // services or files below are touched.
                Service.Uninstall(ServiceName, 250, 60000);
                Log.Warn("note that full uninstall of container service drivers requires a reboot");

                // Each related service is removed independently inside TryWarn, so one failure is
                // logged as a warning and the rest are still attempted.
                if (Service.IsInstalled("cbfltfs4")) TryWarn(() => Service.Uninstall("cbfltfs4", 250, 5000));
                if (Service.IsInstalled("cbreg")) TryWarn(() => Service.Uninstall("cbreg", 250, 5000));
                if (Service.IsInstalled("cbfsfilter2017")) TryWarn(() => Service.Uninstall("cbfsfilter2017", 250, 5000));
                if (Service.IsInstalled("cbfsregistry2017")) TryWarn(() => Service.Uninstall("cbfsregistry2017", 250, 5000));
                if (Service.IsInstalled("cbfilter22")) TryWarn(() => Service.Uninstall("cbfilter22", 250, 5000));
                if (Service.IsInstalled("cbprocess22")) TryWarn(() => Service.Uninstall("cbprocess22", 250, 5000));
                if (Service.IsInstalled("cbregistry22")) TryWarn(() => Service.Uninstall("cbregistry22", 250, 5000));
                if (Service.IsInstalled("cbfilter24")) TryWarn(() => Service.Uninstall("cbfilter24", 250, 5000));
                if (Service.IsInstalled("cbprocess24")) TryWarn(() => Service.Uninstall("cbprocess24", 250, 5000));
                if (Service.IsInstalled("cbregistry24")) TryWarn(() => Service.Uninstall("cbregistry24", 250, 5000));

                Thread.Sleep(500);

                // Environment.SystemDirectory is the system32 folder, so the files are looked up
                // in its drivers subfolder.
                var systemDriverPath = Path.Combine(Environment.SystemDirectory, "drivers");
                // TryDeleteFile logs missing or undeletable files instead of throwing, so the
                // uninstall completes even if a driver file is locked.
                TryDeleteFile(Path.Combine(systemDriverPath, "cbfltfs4.sys"));
                TryDeleteFile(Path.Combine(systemDriverPath, "cbreg.sys"));
                TryDeleteFile(Path.Combine(systemDriverPath, "cbfsfilter2017.sys"));
                TryDeleteFile(Path.Combine(systemDriverPath, "cbfsregistry2017.sys"));
                TryDeleteFile(Path.Combine(systemDriverPath, "cbfilter22.sys"));
                TryDeleteFile(Path.Combine(systemDriverPath, "cbprocess22.sys"));
                TryDeleteFile(Path.Combine(systemDriverPath, "cbregistry22.sys"));
                TryDeleteFile(Path.Combine(systemDriverPath, "cbfilter24.sys"));
                TryDeleteFile(Path.Combine(systemDriverPath, "cbprocess24.sys"));
                TryDeleteFile(Path.Combine(systemDriverPath, "cbregistry24.sys"));
            }
        }

        /// <summary>
        /// Uninstall only; if the standard removal leaves the service's registry key behind, the
        /// key is deleted directly.
        /// </summary>
        internal static class BrisatecProcInfoService
        {
            internal const string ServiceName = "brisatec_proc_info";

            public static void Uninstall()
            {
                Log.MethodParams();

                if (!Service.IsInstalled(ServiceName))
                {
                    Log.Debug("will not uninstall, service 'brisatec_proc_info' it is not currently installed");
                    return;
                }

                // First try normal Uninstall - which does not always work...
                Service.Uninstall(ServiceName, 250, 60000);

                // If we still see registry entries, attempt to fully uninstall - which does sometimes work...
                const string serviceSubkey = @"SYSTEM\ControlSet001\Services\brisatec_proc_info";
                // OpenSubKey returns null when the key is absent, so the tree is deleted only when
                // the key survived Service.Uninstall.
                if (Registry.LocalMachine.OpenSubKey(serviceSubkey) != null)
                {
                    Log.Debug($" deleting subkey '{serviceSubkey}'");

                    // Failures here are not caught and propagate to the caller.
                    Registry.LocalMachine.DeleteSubKeyTree(serviceSubkey);
                }
            }
        }

        // generic methods

        private static void InstallService(string serviceName, string file, string maskedArgs, string args)
        {
            // Only the masked arguments are logged; the real ones go to the process and nowhere
            // else.
            Log.MethodParams(serviceName, file, maskedArgs);

            // An existing installation is left as it is, so new switches such as a changed port
            // are not applied until the service is uninstalled first.
            if (Service.IsInstalled(serviceName))
            {
                Log.Debug($"will not install, service '{serviceName}' already installed");
                return;
            }

            var exitCode = ProcessRun(file, args);
            // The exit code is checked first and then the installed state, so a zero exit code
            // without an actual registration still fails.
            if (exitCode != 0) throw new Exception($"error installing '{serviceName}', exitCode '{exitCode}'");

            if (!Service.IsInstalled(serviceName)) throw new Exception($"service '{serviceName}' was not installed");

            Log.Debug($"service '{serviceName}' has been successfully installed");
        }

        /// <summary>
        /// Mirrors InstallService. It also returns quietly when the executable is missing, which
        /// leaves the service registered without an error.
        /// </summary>
        private static void UninstallService(string serviceName, string file, string maskedArgs, string args)
        {
            Log.MethodParams(serviceName, file, maskedArgs);

            if (!Service.IsInstalled(serviceName))
            {
                Log.Debug($"will not uninstall, service '{serviceName}' already uninstalled");
                return;
            }

            if (!File.Exists(file))
            {
                Log.Debug($"will not uninstall, file '{file}' does not exist");
                return;
            }

            var exitCode = ProcessRun(file, args);
            if (exitCode != 0) throw new Exception($"error installing '{serviceName}', exitCode '{exitCode}'");

            // The final check catches an executable that exits with zero but leaves the service
            // registered.
            if (Service.IsInstalled(serviceName)) throw new Exception($"service '{serviceName}' was not uninstalled");

            Log.Debug($"service '{serviceName}' has been successfully uninstalled");
        }

        /// <summary>
        /// Shared by Primary.Start and Agent.Start; a missing service is only logged, while a
        /// service that does not reach Running throws.
        /// </summary>
        private static void StartService(string serviceName)
        {
            Log.MethodParams(serviceName);

            if (!Service.IsInstalled(serviceName))
            {
                Log.Debug($"will not start, service '{serviceName}' is not installed");
                return;
            }

            Service.Start(serviceName);
            if (!Service.WaitForStatus(serviceName, ServiceControllerStatus.Running, 250, 60000))
                throw new Exception($"service '{serviceName}' was not started");

            Log.Debug($"service '{serviceName}' has been successfully started");
        }

        /// <summary>
        /// Runs the executable hidden, sends its stdout and stderr line by line to the debug log
        /// and blocks until it exits, returning the exit code.
        /// </summary>
        private static int ProcessRun(string file, string args)
        {
            // Checked before starting so the caller gets a message naming the file rather than a
            // process start error.
            if (!File.Exists(file)) throw new Exception($"file '{file}' does not exist");

            using var process   = new Process();
            // Shell execution must be off for output redirection to be allowed.
            process.StartInfo.UseShellExecute        = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError  = true;
            process.StartInfo.CreateNoWindow         = true;
            process.StartInfo.FileName               = file;
            process.StartInfo.Arguments              = (args ?? "");

            // Each line arrives on a thread-pool thread; the final event of each stream carries
            // null Data, which is passed to the log as well.
            process.OutputDataReceived += (_, eventArgs) => Log.Debug(eventArgs.Data);
            process.ErrorDataReceived  += (_, eventArgs) => Log.Debug(eventArgs.Data);
            process.Start();
            // comment from https://learn.microsoft.com/en-us/dotnet/api/system.diagnostics.process.standarderror?view=net-5.0
            // To avoid deadlocks, use asynchronous read operations on at least one of the streams.
            // Do not perform a synchronous read operation on both StandardOutput and StandardError.
            // ... Here we chose to do asynchronous reads on both StandardOutput and StandardError
            // To understand deadlock issues, see https://stackoverflow.com/questions/10694502/waitforexit-and-standardoutput-readtoend-blocks-on-windows

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the asynchronous output handlers to
            // finish, so all lines are logged before the exit code is read.
            process.WaitForExit();

            var exitCode = process.ExitCode;
            return exitCode;
        }

        /// <summary>
        /// Deletes a file if present; a missing file is only logged at debug level and any
        /// exception becomes a warning, so callers never see a failure.
        /// </summary>
        private static void TryDeleteFile(string file)
        {
            try
            {
                if (!File.Exists(file))
                {
                    Log.Debug($"will not delete file {file}, does not exit");
                    return;
                }

                File.Delete(file);
            }
            catch (Exception e)
            {
                Log.Warn($"problem attempting to delete file {file}, error was {e.Message}");
            }
        }

        /// <summary>
        /// Runs an action and turns any exception into a logged warning with the exception's type
        /// name and message, letting cleanup sequences continue.
        /// </summary>
        private static void TryWarn(Action action)
        {
            // no MethodParams as might not be enough details to know what is being passed

            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.Warn($"warning : {e.GetType().Name} {e.Message}");
            }
        }

        #region warning re-enabled for unused members

        // ReSharper enable UnusedMember.Local
        // ReSharper enable UnusedParameter.Local
        // ReSharper enable UnusedMember.Global
        // ReSharper enable UnusedParameter.Global

        #endregion
    }
}

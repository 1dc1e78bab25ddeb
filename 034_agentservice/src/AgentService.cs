/*
 * Installs, configures, updates and removes the agent as an operating-system service. Install
 * checks credentials, writes settings through Update, opens a firewall port, prepares the service
 * account and registers the service. It then optionally registers the agent with a primary server,
 * runs the optimization and runtime tools and copies a license file. Any failure after the
 * credential check triggers Uninstall, and the original exception is rethrown. Update, Reset and
 * the certificate-only Update each load the settings file, change fields in memory and save it
 * back, doing nothing when loading yields null. Install and Uninstall must be given the same port,
 * because both derive the firewall rule and the agent address from it.
 */
using System;
using System.IO;
using garretec.log;
using garretec.system.installer;
using agent_service.Configuration;
using garretec.system.directory_services;
using garretec.system.service_process;
using System.Diagnostics.CodeAnalysis;
using agent_service.Internal;
using primary_client;

namespace agent_service
{
    internal static class AgentService
    {
        /// <summary>
        /// Name under which the service is registered, started, stopped and uninstalled.
        /// </summary>
        internal const string ServiceName = "garretec-agent-service";
        private const string DisplayName = "Renvetor Labs FlexApp Packaging Automation Agent";
        private const string Description = "Allows remote execution of FlexApp Packager functionality.";
        private const string UserDescription = "Service account for garretec-agent-service";
        private static readonly string FirewallRuleName = "Renvetor Labs FlexApp Packaging Automation Agent Firewall Rule";
        /// <summary>
        /// The service starts automatically after boot, with delayed start.
        /// </summary>
        private const ServiceBootFlag BootFlag = ServiceBootFlag.DelayedAutoStart;
        /// <summary>
        /// Account used when no service username is supplied; Uninstall deletes an account only
        /// when the service runs under this exact name.
        /// </summary>
        private const string DefaultServiceUsername = "obdetia_services";

        /// <summary>
        /// A null optional argument keeps the value already stored in settings; a null port falls
        /// back to Program.DefaultPort for the firewall rule and the agent address.
        /// </summary>
        public static void Install
        (
            string? serviceUsername,
            string? servicePassword,
            LogLevel? serviceLogLevel,
            string? serviceLogPath,
            int? port,
            string? authUsername,
            string? authPassword,
            bool? noAuth,
            int? releaseResourceDelayMs,
            string certificateFile,
            string certificatePassword,
            string primaryAddress,
            string primaryUsername,
            string primaryPassword,
            bool? skipOptimizations,
            bool? skipRuntimes,
            string fa1LicenseFile
        )
        {
            // Secrets are replaced by MaskSecret before logging; fa1LicenseFile is not logged.
            Log.MethodParams(serviceUsername, MaskSecret(servicePassword), serviceLogLevel, serviceLogPath, port, authUsername, MaskSecret(authPassword), noAuth, releaseResourceDelayMs, certificateFile, MaskSecret(certificatePassword), primaryAddress, primaryUsername, MaskSecret(primaryPassword), skipOptimizations, skipRuntimes);

            // Authentication is required unless noAuth is explicitly true, so null counts as
            // false. This check runs before the try block, so a rejected call triggers no
            // rollback.
            if (noAuth != true)
            {
                if (string.IsNullOrEmpty(authUsername) || string.IsNullOrEmpty(authPassword))
                {
                    throw new Exception("authUsername and authPassword are required");
                }
            }

            try
            {
                // Install always writes EnableSwagger as false, because false is non-null and so
                // overrides the stored value.
                Update(port, false, serviceLogLevel, serviceLogPath, authUsername, authPassword, releaseResourceDelayMs, certificateFile, certificatePassword);

                Firewall.OpenPort(FirewallRuleName, port ?? Program.DefaultPort, true);

                // With no username given, the default account is recreated from scratch: any
                // existing one is deleted with its profile, and a password is generated if none
                // was supplied.
                if (string.IsNullOrEmpty(serviceUsername))
                {
                    serviceUsername = DefaultServiceUsername;
                    Log.Debug("serviceUsername was null or empty, will install with serviceUsername:'" + serviceUsername + "'");
                    if (string.IsNullOrEmpty(servicePassword))
                    {
                        // The hyphenated GUID text supplies 16 characters, e.g. "1b4e28ba-2fa1-11"
                        // from GUID 1b4e28ba-2fa1-11d2-883f-b9a761bde3fb. The fixed suffix then
                        // adds an uppercase letter, a lowercase letter, a digit and a symbol, for
                        // 20 characters in total.
                        servicePassword = Guid.NewGuid().ToString().Substring(0, 16) + "aA1$";
                    }
                    DeleteUserAndProfile(serviceUsername);
                }

                // The literal "local system", in any letter case, clears both credentials, so no
                // user is configured and Service.Install receives null account arguments.
                if (serviceUsername.Equals("local system", StringComparison.InvariantCultureIgnoreCase))
                {
                    serviceUsername = null;
                    servicePassword = null;
                }

                if (!string.IsNullOrEmpty(serviceUsername))
                {
                    DirectoryServices.ConfigureServiceUser(serviceUsername, servicePassword, UserDescription);
                }

                // For example, ...\agent_service.dll becomes ...\agent_service.exe, because the
                // last four characters are taken to be the extension.
                var servicePath = typeof(AgentService).Assembly.Location;

                // this is ugly but supports upgrading (from dll to exe)
                servicePath = servicePath.Substring(0, servicePath.Length - 4) + ".exe";

                garretec.system.service_process.Service.Install(
                    ServiceName,
                    servicePath,
                    DisplayName,
                    Description,
                    BootFlag,
                    serviceUsername,
                    servicePassword
                );

                // Registration with the primary is best-effort: a failure is logged as a warning
                // and does not roll back the install. The address sent uses https, the resolved
                // host name and the effective port.
                if (primaryAddress != null)
                {
                    try
                    {
                        var agentHostname = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName;
                        var agentAddress = $"https://{agentHostname}:{port ?? Program.DefaultPort}";
                        Log.Debug("agentAddress : " + agentAddress);
                        PrimaryClient.AddAgent(primaryAddress, primaryUsername, primaryPassword, agentAddress, authUsername, authPassword);
                    }
                    catch (Exception e)
                    {
                        Log.Warn($"install was succussful, but a problem occured trying to add this agent to the primary: '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
                    }
                }

                // Each tool runs unless its skip flag is explicitly true; null runs it.
                if (skipOptimizations == true)
                {
                    Log.Debug("skipOptimizations == true, will not run optimzation tool");
                }
                else
                {
                    MachineOptimizationToolExe.Run();
                }

                if (skipRuntimes == true)
                {
                    Log.Debug("skipRuntimes == true, will not run runtime installer tool");
                }
                else
                {
                    RuntimeInstallerExe.Run();
                }

                // The license is copied, overwriting any existing file, only when the target
                // folder exists and the source path is non-null and exists. Otherwise the step is
                // skipped with a debug message.
                var targetDir = System.Environment.ExpandEnvironmentVariables(@"%programfiles%\Renvetor Labs\FlexApp Packaging Automation\FlexApp One Bundler");
                var source = fa1LicenseFile;
                var target = Path.Combine(targetDir, "flexapp_one.lic");
                if (!Directory.Exists(targetDir))
                {
                    Log.Debug("fa1 folder '" + targetDir + "' does not exist, will not copy license");
                }
                else if (source == null || !File.Exists(source))
                {
                    Log.Debug("fa1 license file '" + source + "' does not exist, will not copy license");
                }
                else
                {
                    Log.Debug($"copying fa1 license file from '{source}' to '{target}'");
                    File.Copy(source, target, true);
                }
            }
            catch (Exception e)
            {
                // Rollback uses a 250 ms sleep and a 60000 ms timeout. A rollback failure is only
                // logged, so the exception rethrown is the original one.
                Log.Error($"'{e.GetType().Name}' '{e.Message}' an error occurred during install, attempting uninstall");
                try
                {
                    Uninstall(250, 60000, port, primaryAddress, primaryUsername, primaryPassword);
                }
                catch (Exception e2)
                {
                    Log.Error($"'{e2.GetType().Name}' '{e2.Message}' an error occurred during install, attempted uninstall, it failed too");
                }

                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Reverses Install in this order: service, default account, firewall rule, then primary
        /// registration. The port must match the one used at install, or a different firewall rule
        /// and agent address are targeted.
        /// </summary>
        public static void Uninstall(int sleepTimeInMs, int timeoutInMs, int? port, string primaryAddress, string primaryUsername, string primaryPassword)
        {
            Log.MethodParams(sleepTimeInMs, timeoutInMs);

            // The account is read while the service still exists, because it decides afterwards
            // whether the default user is deleted.
            var service = Service.RunningAs(ServiceName);

            Service.Uninstall(ServiceName, sleepTimeInMs, timeoutInMs);

            // The comparison is ordinal and case-sensitive, so any other account, including a
            // differently cased name, is left in place.
            if (service == DefaultServiceUsername)
            {
                DeleteUserAndProfile(service);
            }

            Firewall.ClosePort(FirewallRuleName, port ?? Program.DefaultPort);

            // As in Install, removal from the primary only warns on failure; a null primaryAddress
            // skips it.
            if (primaryAddress != null)
            {
                try
                {
                    var agentHostname = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).HostName;
                    var agentAddress = $"https://{agentHostname}:{port ?? Program.DefaultPort}";
                    PrimaryClient.DeleteAgent(primaryAddress, primaryUsername, primaryPassword, agentAddress);
                }
                catch (Exception e)
                {
                    Log.Warn($"uninstall was succussful, but a problem occured trying to remove this agent from the primary: '{e.GetType().Name}' '{e.Message}'{(e.InnerException != null ? $" '{e.InnerException.GetType().Name}' '{e.InnerException.Message}'" : "")}");
                }
            }
        }

        /// <summary>
        /// Merges each non-null argument into the stored settings; a null argument leaves its
        /// stored value unchanged, so callers can change one field at a time.
        /// </summary>
        public static void Update
        (
            int? port,
            bool? enableSwagger,
            LogLevel? serviceLogLevel,
            string? serviceLogPath,
            string? authUsername,
            string? authPassword,
            int? releaseResourceDelayMs,
            string? certificateFile,
            string? certificatePassword
        )
        {
            Log.MethodParams(port, enableSwagger, serviceLogLevel, serviceLogPath, authUsername, MaskSecret(authPassword), releaseResourceDelayMs, certificateFile, MaskSecret(certificatePassword));

            // When the settings load returns null, the whole call returns without error or change.
            var settings = RawAppSettingsSerializer.Load();

            if (settings == null)
            {
                return;
            }

            settings.Port = port ?? settings.Port;
            settings.EnableSwagger = enableSwagger ?? settings.EnableSwagger;
            // When the translated level is null, the stored default level is kept; otherwise its
            // ToString text is written.
            var msLevel = LogLevelTranslator.TranslateToMs(serviceLogLevel);
            settings.Logging.LogLevel.Default = (msLevel == null ? null : msLevel.ToString()) ?? settings.Logging.LogLevel.Default;
            settings.Logging.LogPath = serviceLogPath ?? settings.Logging.LogPath;
            settings.AuthUsername = authUsername ?? settings.AuthUsername;
            settings.AuthPassword = authPassword ?? settings.AuthPassword;
            settings.ReleaseResourceDelayMs = releaseResourceDelayMs ?? settings.ReleaseResourceDelayMs;
            settings.CertificateFile = certificateFile ?? settings.CertificateFile;
            settings.CertificatePassword = certificatePassword ?? settings.CertificatePassword;

            RawAppSettingsSerializer.Save(settings);
        }

        /// <summary>
        /// Unlike Update, this overwrites every field: the given defaults are written and the
        /// authentication and certificate fields are cleared to null.
        /// </summary>
        public static void Reset
        (
            int defaultPort,
            bool defaultEnableSwagger,
            LogLevel defaultServiceLogLevel,
            string defaultServiceLogPath,
            int defaultReleaseResourceDelayMs
        )
        {
            Log.MethodParams();

            var settings = RawAppSettingsSerializer.Load();

            if (settings == null)
            {
                return;
            }

            settings.Port = defaultPort;
            settings.EnableSwagger = defaultEnableSwagger;
            var msLevel = LogLevelTranslator.TranslateToMs(defaultServiceLogLevel);
            // Here a null translation writes null instead of keeping the stored level.
            settings.Logging.LogLevel.Default = msLevel == null ? null : msLevel.ToString();
            settings.Logging.LogPath = defaultServiceLogPath;
            settings.AuthUsername = null;
            settings.AuthPassword = null;
            settings.ReleaseResourceDelayMs = defaultReleaseResourceDelayMs;
            settings.CertificateFile = null;
            settings.CertificatePassword = null;

            RawAppSettingsSerializer.Save(settings);
        }

        /// <summary>
        /// Certificate-only variant of Update, with the same keep-on-null rule.
        /// </summary>
        public static void Update
        (
            string certificateFile,
            string certificatePassword
        )
        {
            Log.MethodParams(certificateFile, MaskSecret(certificatePassword));

            var settings = RawAppSettingsSerializer.Load();

            if (settings == null)
            {
                return;
            }

            settings.CertificateFile = certificateFile ?? settings.CertificateFile;
            settings.CertificatePassword = certificatePassword ?? settings.CertificatePassword;

            RawAppSettingsSerializer.Save(settings);
        }

        public static void Start()
        {
            Log.MethodParams();

            Service.Start(ServiceName);
        }

        public static void Stop()
        {
            Log.MethodParams();

            Service.Stop(ServiceName);
        }

        /// <summary>
        /// Null stays null, so logs still show whether a secret was supplied; any other value,
        /// including empty, becomes "xxx".
        /// </summary>
        private static string MaskSecret(string secret)
        {
            return secret == null ? null : "xxx";
        }

        /// <summary>
        /// Removes an account, its profile and its profile directory. Each removal step logs a
        /// warning on failure and continues, and a missing account returns before any step.
        /// </summary>
        private static void DeleteUserAndProfile(string serviceUsername)
        {
            Log.MethodParams(serviceUsername);

            if (!DirectoryServices.UserExists(serviceUsername))
            {
                Log.Debug("   serviceUsername does not exist, will not delete");
                return;
            }

            // The SID is read before the account is deleted and is passed with the name to profile
            // deletion.
            var sid = DirectoryServices.GetSid(serviceUsername);

            try
            {
                Log.Debug("   deleting user");
                DirectoryServices.DeleteUser(serviceUsername);
            }
            catch (Exception e)
            {
                Log.Warn("   unable to delete user.  " + e.GetType().Name + " " + e.Message);
            }

            try
            {
                Log.Debug("   deleting user profile");
                DirectoryServices.DeleteUserProfile(serviceUsername, sid);
            }
            catch (Exception e)
            {
                Log.Warn("   unable to delete user profile.  " + e.GetType().Name + " " + e.Message);
            }

            // The directory is a sibling of the current user's profile: C:\Users\admin with the
            // name svc gives C:\Users\svc. If the profile path has no parent, the path reduces to
            // the bare username.
            var userDir = Path.Combine((Directory.GetParent(System.Environment.ExpandEnvironmentVariables(@"%userprofile%"))?.FullName ?? ""), serviceUsername);
            Log.Debug("   userDir : " + userDir);
            Log.Debug("   deleting user");

            // A missing directory ends the method quietly; an existing one is deleted recursively.
            if (!Directory.Exists(userDir))
            {
                Log.Debug("   userDir does not exist, will not delete");
                return;
            }

            try
            {
                Log.Warn("   deleting user profile directory");
                Directory.Delete(userDir, true);
            }
            catch (Exception e)
            {
                Log.Warn($"   unable to delete user profile directory '{userDir}'.  {e.GetType().Name} {e.Message}");
            }
        }
    }
}

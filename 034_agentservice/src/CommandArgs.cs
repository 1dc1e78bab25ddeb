/*
 * Option classes that the argument parser fills from the command line, one class per command, with
 * CommandArgs holding the command and subcommand. Value-type options are nullable, so an omitted
 * option arrives as null. AgentService.Update treats that null as keep the stored value, and
 * Install treats it as use the default. Properties marked PrintMask are passwords, and
 * AgentService also masks the matching values in its logs.
 */
using System.Text.Json.Serialization;
using garretec.arg_parser;
using log = garretec.log;

namespace agent_service
{
    #region command args

    public class CommandArgs
    {
        /// <summary>
        /// Defaults to Run, so a command line without a command starts the agent.
        /// </summary>
        [ArgCommand]
        public Command? Command { get; set; } = agent_service.Command.Run;

        [ArgCommand]
        public Subcommand? SubCommand { get; set; }

        /// <summary>
        /// Excluded from JSON serialization and bound to the "?" and "h" switches.
        /// </summary>
        [JsonIgnore]
        [Arg("?", "h")]
        public bool? Help { get; set; }

        public virtual string LogPath { get; set; }

        public virtual log.LogLevel? LogLevel { get; set; }
    }

    #endregion

    #region run args

    public class RunArgs
    {
        public bool? Mock { get; set; }
        
        public int? Port { get; set; }
        public bool? EnableSwagger { get; set; }

        public string AgentUsername { get; set; }

        [garretec.system.reflection.PrintMask]
        public string AgentPassword { get; set; }

        public int? ReleaseResourceDelayMs { get; set; }

        public string CertificateFile { get; set; }
        [garretec.system.reflection.PrintMask]
        public string CertificatePassword { get; set; }
    }

    #endregion

    #region install / update / uninstall

    /// <summary>
    /// Mirrors the parameters of AgentService.Install; NoAuth set to true is the only way to omit
    /// AgentUsername and AgentPassword.
    /// </summary>
    public class InstallArgs
    {
        public string ServiceUsername { get; set; }

        [garretec.system.reflection.PrintMask]
        public string ServicePassword { get; set; }

        public log.LogLevel? ServiceLogLevel {  get; set; }

        public string ServiceLogPath { get; set; }

        public int? Port { get; set; }

        public string AgentUsername { get; set; }
        [garretec.system.reflection.PrintMask]
        public string AgentPassword { get; set; }

        public bool? NoAuth { get; set; }

        public int? ReleaseResourceDelayMs { get; set; }

        public string CertificateFile { get; set; }
        [garretec.system.reflection.PrintMask]
        public string CertificatePassword { get; set; }

        public string PrimaryAddress { get; set; }

        public string PrimaryUsername { get; set; }

        [garretec.system.reflection.PrintMask]
        public string PrimaryPassword { get; set; }

        public bool? SkipOptimizations { get; set; }

        public bool? SkipRuntimes { get; set; }

        public string Fa1LicenseFile { get; set; }
    }

    /// <summary>
    /// Mirrors AgentService.Update; unlike InstallArgs it carries EnableSwagger but no service
    /// account or primary settings.
    /// </summary>
    public class UpdateArgs
    {
        public log.LogLevel? ServiceLogLevel {  get; set; }

        public string ServiceLogPath { get; set; }

        public int? Port { get; set; }
        public bool? EnableSwagger { get; set; }

        public string AgentUsername { get; set; }

        [garretec.system.reflection.PrintMask]
        public string AgentPassword { get; set; }

        public int? ReleaseResourceDelayMs { get; set; }

        public string CertificateFile { get; set; }
        [garretec.system.reflection.PrintMask]
        public string CertificatePassword { get; set; }
    }

    /// <summary>
    /// The primary credentials are used only when PrimaryAddress is set, to remove this agent's
    /// registration.
    /// </summary>
    public class UninstallArgs
    {
        public string PrimaryAddress { get; set; }

        public string PrimaryUsername { get; set; }

        [garretec.system.reflection.PrintMask]
        public string PrimaryPassword { get; set; }
    }

    #endregion

    #region start / stop / reset

    /// <summary>
    /// The start, stop and reset commands take no options.
    /// </summary>
    public class StartArgs
    {
    }

    public class StopArgs
    {
    }

    public class ResetArgs
    {
    }

    #endregion
}

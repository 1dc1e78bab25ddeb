/*
 * Declares the option classes the command-line parser fills. CommandArgs carries the command, the
 * subcommand, the help flag and the logging settings that every run reads. Each other class holds
 * the options of one command. Program parses the same argument array once into CommandArgs to
 * choose a command, then again into the matching class, and passes those values to Installer or
 * Eula. Every property is nullable, so an option left off the command line stays null and the
 * called method chooses the default.
 */
using garretec.arg_parser;
using garretec.log;
using garretec.system.reflection;

using System.Text.Json.Serialization;

#nullable enable

namespace obdetia_installer
{
    class CommandArgs
    {
        /// <summary>
        /// Help is the starting command, so a run that names no command ends up in the help branch
        /// of Program.Parse unless the parser sets another command.
        /// </summary>
        public CommandArgs()
        {
            Command = obdetia_installer.Command.Help;
        }


        [ArgCommand]
        public Command? Command { get; set; }


        [ArgCommand]
        public Subcommand? SubCommand { get; set; }


        /// <summary>
        /// JsonIgnore keeps this flag out of any System.Text.Json output of the object. Program
        /// treats a true value the same as the Help command.
        /// </summary>
        [JsonIgnore]
        [Arg("?", "h")] public bool? Help { get; set; }
        public virtual string? LogPath { get; set; }
        public virtual LogLevel? LogLevel { get; set; }

    }

    class ExtractArgs
    {
        public string? Path { get; set; }
    }

    class InstallArgs
    {
        public string? Path { get; set; }
        public string? Temp { get; set; }
        public bool? AcceptEula { get; set; }
    }
    class InstallAgentArgs
    {
        public string? Path { get; set; }
        public string? Temp { get; set; }
        public string? ServiceUsername { get; set; }
        /// <summary>
        /// Every password property in these classes carries PrintMask. Installer also masks the
        /// passwords itself before it logs its parameters.
        /// </summary>
        [PrintMask]
        public string? ServicePassword { get; set; }
        public LogLevel? ServiceLogLevel { get; set; }
        public string? ServiceLogPath { get; set; }
        public string? Port { get; set; }
        public string? AgentUsername { get; set; }
        [PrintMask]
        public string? AgentPassword { get; set; }
        public bool? NoAuth { get; set; }
        public string? CertificateFile { get; set; }
        [PrintMask]
        public string? CertificatePassword { get; set; }
        public bool? AcceptEula { get; set; }
        public string? PrimaryAddress { get; set; }
        public string? PrimaryUsername { get; set; }
        [PrintMask]
        public string? PrimaryPassword { get; set; }
        public bool? SkipOptimizations { get; set; }
        public bool? SkipRuntimes { get; set; }

        public string? Fa1LicenseFile { get; set; }
    }

    class InstallPrimaryArgs
    {
        public string? Path { get; set; }
        public string? Temp { get; set; }
        public string? ServiceUsername { get; set; }
        [PrintMask]
        public string? ServicePassword { get; set; }
        public LogLevel? ServiceLogLevel { get; set; }
        public string? ServiceLogPath { get; set; }
        public string? Port { get; set; }
        public string? PrimaryUsername { get; set; }
        [PrintMask]
        public string? PrimaryPassword { get; set; }
        public bool? NoAuth { get; set; }
        public string? CertificateFile { get; set; }
        [PrintMask]
        public string? CertificatePassword { get; set; }
        public bool? AcceptEula { get; set; }
    }

    class UninstallArgs
    {
        public string? Path { get; set; }
        public string? PrimaryAddress { get; set; }
        public string? PrimaryUsername { get; set; }
        [PrintMask]
        public string? PrimaryPassword { get; set; }
    }

    class EulaArgs
    {
        public string? Path { get; set; }
    }
}

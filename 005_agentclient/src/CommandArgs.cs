/*
 * Holds the command and subcommand plus help, log path and log level options; Program parses every
 * command line into this first to choose the argument class and function.
 */
using garretec.arg_parser;
using garretec.log;
using garretec.system.console_app;

using System.Text.Json.Serialization;

namespace agent_client
{
	internal class CommandArgs
	{
		public const string DefaultAgentAddress = "https://localhost:9074";

		public CommandArgs()
		{
			// Defaulting to Help means a command line without a command prints the help text.
			Command = agent_client.Command.Help;
		}

		[ArgCommand]
		public Command? Command { get; set; }

		[ArgCommand]
		public Subcommand? SubCommand { get; set; }

		[JsonIgnore]
		[Arg(new string[] { "?", "h" })]
		public bool? Help { get; set; }

		public virtual string LogPath { get; set; }

		public virtual LogLevel? LogLevel { get; set; }
	}
}

/*
 * Holds the parsed command-line options as nullable properties, so an option that is not given
 * stays null. The constructor starts Command at Help, and that is the value when no command
 * overrides it.
 */
using garretec.arg_parser;

namespace sample_installer;

internal class Arguments
{
	public Arguments()
	{
		Command = sample_installer.Command.Help;
	}

	[ArgCommand]
	public Command? Command
	{
		get;
		set;
	}

	public string? Path
	{
		get;
		set;
	}

	public int? WaitMs
	{
		get;
		set;
	}

	public int? ExitCode
	{
		get;
		set;
	}

	public bool? DoNothing
	{
		get;
		set;
	}
	[Arg(false, "?", "h")]
	public bool? Help
	{
		get;
		set;
	}

	public string? LogPath
	{
		get;
		set;
	}

	public garretec.log.LogLevel? LogLevel
	{
		get;
		set;
	}
}

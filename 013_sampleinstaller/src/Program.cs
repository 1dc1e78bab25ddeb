/*
 * Main passes the Arguments type and a set of callbacks to the shared console-app Program.Main.
 * The callbacks are a help test, selectors for log level, log path and command name, the help
 * printer, and RunCommand. RunCommand sends Install and Uninstall to Installer and passes on
 * Install's exit code.
 */
using garretec.arg_parser;
using garretec.system.console_app;

namespace sample_installer;

internal class Program
{
	public static int Main(string[] args)
	{
		return garretec.system.console_app.Program.Main<Arguments, Program>(
			args
			, _ => _.Command == Command.Help || _.Help == true
			, _ => _.LogLevel
			, _ => _.LogPath
			, _ => _.Command?.ToString()
			, PrintHelp
			, RunCommand
		);
	}
	public static int RunCommand(Arguments arguments)
	{
		var exitCode = 0;
		// A null Command matches no case label, so it falls to the default branch and throws.
		switch (arguments.Command)
		{
			default:
				throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
			case Command.Install:
				exitCode = Installer.Install(
					arguments.Path
					, arguments.WaitMs
					, arguments.ExitCode
					, arguments.DoNothing
				);
				break;
			// Uninstall returns nothing, so exitCode stays 0 for this command.
			case Command.Uninstall:
				Installer.Uninstall(
					arguments.Path
				);
				break;
			case Command.Help:
				PrintHelp(garretec.log.Log.ConsoleWriter);
				break;
		}
		return exitCode;
	}

	public static void PrintHelp(TextWriter writer)
	{
		// The options in this text use the slash form and match the Arguments property names, so
		// they must change together.
		writer.WriteLine("Usage    : sample-installer [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
		writer.WriteLine("Commands :");
		writer.WriteLine("Help");
		writer.WriteLine("   Display help");
		writer.WriteLine("   Usage: sample-installer Help");
		writer.WriteLine("Install");
		writer.WriteLine("   Installs this 'sample' application");
		writer.WriteLine("   Usage: sample-installer Install [/WaitMs <ms>] [/Path <path>] [/ExitCode <int>] [/DoNothing]");
		writer.WriteLine("Uninstall");
		writer.WriteLine("   Uninstalls this 'sample' application");
		writer.WriteLine("   Usage: sample-installer Uninstall [/Path <path>]");
	}
}

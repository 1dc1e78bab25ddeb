using garretec.arg_parser;
using garretec.log;

namespace cs_mock
{
	internal class Arguments
	{
		/// <summary>
		/// The property is nullable, so without this default an empty command line would leave
		/// Command null instead of Run.
		/// </summary>
		public Arguments()
		{
			// setting default for Command to run
			// required because we are using object and not simple types
			Command = cs_mock.Command.Run;
		}

		[ArgCommand]
		public Command? Command { get; set; }

		// flags

		[Arg(defaultValue: false, "?", "h")]
		public bool? Help { get; set; }

		// classic arguments

		public string LogPath { get; set; }
		/// <summary>
		/// Null here means "use the configured level", which Program resolves through
		/// AppSettings.Translate.
		/// </summary>
		public LogLevel? LogLevel { get; set; }
	}
}

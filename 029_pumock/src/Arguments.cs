/*
 * Holds the parsed command line: the command defaults to Run, a Help flag answers to "?" or "h",
 * and LogPath and LogLevel override the settings files when given.
 */
using obdetia_model;
using garretec.arg_parser;


namespace pu_mock
{
    enum Command { Run, Help }

    class Arguments
    {
        public Arguments()
        {
            // set default values
            Command = pu_mock.Command.Run;
        }

        [ArgCommand]
        public Command? Command { get; set; }

        [Arg(false, "?", "h")]
        public bool? Help { get; set; }

        public string LogPath { get; set; }
        public garretec.log.LogLevel? LogLevel { get; set; }
    }
}

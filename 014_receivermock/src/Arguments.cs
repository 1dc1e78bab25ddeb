/*
 * Command-line options. The constructor presets Command to Run, so a bare invocation starts the
 * web service unless parsing sets another command.
 */
using garretec.arg_parser;

namespace receiver_mock;

internal enum Command
{
    Run, Help
}

internal class Arguments
{
    public Arguments()
    {
        Command = receiver_mock.Command.Run;
    }

    [ArgCommand] public Command? Command { get; set; }
    [Arg(false, "?", "h")] public bool? Help { get; set; }
    public string LogPath { get; set; }
    public garretec.log.LogLevel? LogLevel { get; set; }
}

/*
 * Holds the command and options read from the command line. Every value is nullable, so an option
 * that is not given stays null, and Program reads these properties to choose and run a command.
 */
using System.Diagnostics;
using garretec.log;
using garretec.arg_parser;

namespace lnk
{
    internal class Arguments
    {
        /// <summary>
        /// Command starts as Help, so unless the parser replaces it, Program's help check matches
        /// and the help text is printed.
        /// </summary>
        public Arguments() { Command = lnk.Command.Help; }

        [ArgCommand] public Command? Command { get; set; }
        public string? File { get; set; }
        public string? Files { get; set; }
        public string? Target { get; set; }

        public string? Args { get; set; }
        public string? Description { get; set; }
        public string? HotKey { get; set; }
        public int? IconIndex { get; set; }
        public string? IconLocation { get; set; }
        public ProcessWindowStyle? WindowStyle { get; set; }
        public string? WorkingDirectory { get; set; }

        [Arg(false, "?", "h")] public bool? Help { get; set; }
        public string? TestFolder { get; set; }
        
        public string? LogPath { get; set; }
        public LogLevel? LogLevel { get; set; }
    }
}

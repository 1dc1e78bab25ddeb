/*
 * Holds the parsed command-line options for cs-client: the command to run plus the optional values
 * each command reads, which Program.RunCommand maps onto client calls.
 */
namespace cs_client;

using garretec.arg_parser;
using garretec.log;


class Arguments
{
    /// <summary>
    /// Defaults to Help, and Program.Main treats the Help command, or the Help flag set to true, as
    /// a request for the usage text.
    /// </summary>
    [ArgCommand]
    public Command? Command { set; get; } = cs_client.Command.Help;
    public string? Folder { get; set; }
    public string? Path { get; set; }
    public string? File { get; set; }
    public bool? NoHCCapture { get; set; }
    public string? LocalPath { get; set; }
    public string? RemotePath { get; set; }
    public string? IgnoredFsPaths { get; set; }
    public string? IgnoredRegPaths { get; set; }
    public string? DifferentialPaths { get; set; }
    public bool? RecordFlexappData { get; set; }
    public bool? EnableDynamicPriorityManagement { get; set; }
    public bool? Restart { get; set; }

    [Arg(false, "?", "h")]
    public bool? Help { get; set; }
    public string? TestFolder { get; set; }

    public string? LogPath { get; set; }
    [Arg(garretec.log.LogLevel.Info)]
    public LogLevel? LogLevel { get; set; }

}

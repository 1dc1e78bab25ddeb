/*
 * Options for one run of the tool, filled in from the command line and read by Program.RunCommand.
 * RunCommand passes them on to PuClient and Test and replaces missing strings with empty ones.
 * Command is set to Help in the constructor, and every other property starts out null.
 */
using garretec.arg_parser;
using garretec.log;
using garretec.system.reflection;

namespace pu_client;

internal class Arguments
{
    public Arguments()
    {
        Command = pu_client.Command.Help;  // defaulting to help can be convenient, and prevents errors if a command is not provided
    }

    [ArgCommand] public Command? Command { get; set; }
    public string? File { get; set; }
    public string? Id { get; set; }
    public string? Address { get; set; }
    public string? Username { get; set; }
    [PrintMask] public string? Password { get; set; }
    [Arg(false, [ "?", "h" ])] public bool? Help { get; set; }
    public string? TestFolder { get; set; }
    public string? LogPath { get; set; }
    public LogLevel? LogLevel { get; set; }
    public string? ConfigurationName { get; set; }
    public string? FilterName { get; set; }
    public string? Description { get; set; }
    public string? PackageName { get; set; }
    public string? PackageId { get; set; }
}

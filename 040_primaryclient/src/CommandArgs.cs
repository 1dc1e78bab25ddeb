/*
 * Base command line options: the selected command and subcommand, a help switch and logging
 * settings, plus the fallback primary address.
 */
using garretec.arg_parser;
using System.Text.Json.Serialization;

namespace primary_client;

public class CommandArgs
{

    /// <summary>
    /// PackageCreator.CreatePackages uses this when neither the caller nor the arguments file gives
    /// a primary address.
    /// </summary>
    public const string DefaultPrimaryAddress = "https://localhost:9075";

    /// <summary>
    /// Command starts as Help rather than null.
    /// </summary>
    public CommandArgs() { Command = primary_client.Command.Help; }

    [ArgCommand]
    public Command? Command { get; set; }

    [ArgCommand]
    public Subcommand? SubCommand { get; set; }

    /// <summary>
    /// JsonIgnore keeps the help switch out of System.Text.Json output.
    /// </summary>
    [JsonIgnore]
    [Arg("?", "h")]
    public bool? Help { get; set; }

    public virtual string? LogPath { get; set; }

    public virtual garretec.log.LogLevel? LogLevel { get; set; }

}

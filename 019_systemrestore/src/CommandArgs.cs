/*
 * Defines the option sets read from the command line. CommandArgs holds the command, subcommand,
 * help flag and logging options that are read first. Each subclass adds the options that one
 * command reads, so Program.Parse can parse the same arguments a second time into the matching
 * subclass.
 */
using System.Text.Json.Serialization;
using garretec.arg_parser;
using garretec.log;

namespace system_restore;

public class CommandArgs {
    /// <summary>
    /// Command starts as Help, so an instance whose command is never set by parsing takes the help
    /// path in Program.Parse.
    /// </summary>
    public CommandArgs() {
        Command = system_restore.Command.Help;
    }

    [ArgCommand] public Command? Command { get; set; }
    [ArgCommand] public Subcommand? SubCommand { get; set; }
    /// <summary>
    /// Both /? and /h set this flag, and JsonIgnore keeps it out of any JSON made from these args.
    /// </summary>
    [JsonIgnore][Arg(["?", "h"])] public bool? Help { get; set; }

    public virtual string? LogPath { get; set; }
    public virtual LogLevel? LogLevel { get; set; }
}

public class AddRestorePointArgs : CommandArgs {
    public string? Description { get; set; }
    public RestoreType? RestoreType { get; set; }
    public EventType? EventType { get; set; }
}

class RemoveRestorePointArgs : CommandArgs {
    public int? SequenceNumber { get; set; }
    public string? Description { get; set; }
}

class ListRestorePointArgs : CommandArgs {
}

class GetRestorePointArgs : CommandArgs {
    public int? SequenceNumber { get; set; }
    public string? Description { get; set; }
}

class EnableArgs : CommandArgs {
    public string? VolumeLetter { get; set; }
    public bool? WaitTilEnabled { get; set; }
}

class DisableArgs : CommandArgs {
    public string? VolumeLetter { get; set; }
}

class GetFrequencyArgs : CommandArgs {
}

class SetFrequencyArgs : CommandArgs {
    public int? Frequency { get; set; }
}

class RestoreArgs : CommandArgs {
    public int? SequenceNumber { get; set; }
    public string? Description { get; set; }
}

class RestartArgs : CommandArgs {
    public int? WaitSec { get; set; }
}

class GetLastStatusArgs : CommandArgs {
}

class GetDisableSrArgs : CommandArgs {
}

class SetDisableSrArgs : CommandArgs {
    public bool? DisableSr { get; set; }
}

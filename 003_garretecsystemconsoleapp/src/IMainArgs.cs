/*
 * Defines the options every console command shares (help flag, log level, log path and command
 * name), along with a plain implementation whose properties can all be set.
 */
using System;
using System.Text.Json.Serialization;
using garretec.arg_parser;
using garretec.log;

namespace garretec.system.console_app;

public interface IMainArgs
{
    bool GetIsHelpCommand()
    {
        // A null Help counts as false, and the command "Help" in any casing, such as "help", also
        // counts as a help request.
        return "Help".Equals(GetCommand, StringComparison.InvariantCultureIgnoreCase) || Help == true;
    }

    [JsonIgnore]
    [ArgAttribute("?", "h")]
    bool? Help { get; }
    LogLevel? LogLevel { get; }
    string? LogPath { get; }

    string? GetCommand { get; }
}

public class BaseMainArgs : IMainArgs
{
    [JsonIgnore]
    [ArgAttribute("?", "h")]
    public bool? Help { get; set; }

    public LogLevel? LogLevel { get; set; }
    public string? LogPath { get; set; }
    public string? GetCommand { get; set; }
}

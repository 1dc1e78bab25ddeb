/*
 * Holds this program's command-line options, which the arg parser reads through the attributes;
 * the constructor sets Command to Help by default.
 */
using System.Text.Json.Serialization;
using garretec.arg_parser;
using garretec.log;

namespace obdetia_integration_test;

/// <summary/>
class Arguments
{
    /// <summary/>
    public Arguments()
    {
        Command = obdetia_integration_test.Command.Help;
    }

    /// <summary/>
    [JsonIgnore]
    [ArgCommand] public Command? Command { get; set; }

    /// <summary/>
    [JsonIgnore]
    [Arg("?", "h")] public bool? Help { get; set; }

    [JsonIgnore] public string? TestFolder { get; set; }
    [JsonIgnore] public bool? NoTestCleanup { get; set; }


    /// <summary>
    /// LogPath and LogLevel are the only properties without JsonIgnore, so only they take part in
    /// JSON serialization.
    /// </summary>
    public string? LogPath { get; set; }
    public LogLevel? LogLevel { get; set; }
}

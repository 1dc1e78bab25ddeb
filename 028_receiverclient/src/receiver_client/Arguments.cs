/*
 * Holds the command-line values the parser fills in, one property per switch listed in
 * Program.PrintHelp; RunCommand copies them into BuildObdetiaDataImport.
 */
using garretec.arg_parser;
using garretec.log;

namespace receiver_client
{
   internal class Arguments
   {
      public Arguments()
      {
        // Defaulting to Help means a run with no command prints usage instead of failing.
        Command = receiver_client.Command.Help;
      }
      [ArgCommand]
      public Command? Command { get; set; }
      public string? Address { get; set; }
      [Arg(false, "?", "h")]
      public bool? Help { get; set; }
      public string? LogPath { get; set; }
      public LogLevel? LogLevel { get; set; }

      public string? InstallerName { get; set; }
      public string? Args { get; set; }
      public string? FileVersion { get; set; }
      public string? ProductVersion { get; set; }
      public string? Organization { get; set; }

      public string? ContactName { get; set; }

      public string? LicenseType { get; set; }

      public int? MaxUsers { get; set; }

      public string? ConcurrentLicense { get; set; }

      public string? LicenseVersion { get; set; }

      /// <summary>
      /// Kept as raw text; BuildObdetiaDataImport parses it and drops it silently if it is not a valid
      /// date.
      /// </summary>
      public string? SupportExpires { get; set; }

      /// <summary>
      /// Each name/value pair is sent only when both halves are non-empty; a lone name or value is
      /// dropped.
      /// </summary>
      public string? DetailName1 { get; set; }

      public string? DetailValue1 { get; set; }

      public string? DetailName2 { get; set; }

      public string? DetailValue2 { get; set; }
   }
}

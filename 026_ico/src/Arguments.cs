using garretec.arg_parser;

namespace ico;

class Arguments
{
   public Arguments()
   {
      // default command is help
      Command = ico.Command.Help;
   }
   
   /// <summary>
   /// Bound from the first positional argument; the constructor defaults it to Help so an empty
   /// command line prints help.
   /// </summary>
   [ArgCommand]
   public Command? Command { get; set; }
   
   public string?  Source      { get; set; }
   
   public string?  Sources     { get; set; }
   
   public string?  Destination { get; set; }  // same as /destination
   
   /// <summary>
   /// Also accepts /? and /h; Main treats Help == true like the Help command.
   /// </summary>
   [Arg(false, new []{"?", "h"})]
   public bool?    Help        { get; set; }
   
   public string?  TestFolder  { get; set; }  // same as /testFolder
   
   public bool?    NoTestCleanup  { get; set; }  // same as /noTestCleanup

   //----------------------------------------------------------------------------------------
   // most of this is handled by the lw.console-app helpers lib

   public string? LogPath { get; set; }      // same as /logPath

   public garretec.log.LogLevel? LogLevel { get; set; }   // same as /logLevel
}

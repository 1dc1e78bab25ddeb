/*
 * Runs the command-line tool. Main hands the raw args to the shared console-app helper, along with
 * selectors for the help condition, log level, log path and command name, plus PrintHelp and
 * RunCommand. RunCommand switches on the parsed command and calls the matching Ico or Test method.
 */
using System;
using System.IO;

using garretec.log;

namespace ico;

/// <summary>
/// The help selector is true for the Help command, which Arguments sets as the default, or when the
/// /? or /h flag is explicitly true; a null flag counts as false.
/// </summary>
internal class Program
{
   //----------------------------------------------------------------------------------------
   public static int Main(string[] args) =>
      garretec.system.console_app.Program.Main<Arguments, Program>(
         args,
         a => a.Command == Command.Help || (a.Help == true),
         a => a.LogLevel,
         a => a.LogPath,
         a => a.Command?.ToString(),
         PrintHelp,
         RunCommand);
   
   public static void PrintHelp(TextWriter writer)
   {
      writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
      writer.WriteLine("Usage    : ico [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
      writer.WriteLine("Descr    : a tool to extract .ico's from .lnk's or .exe's, or embed .ico's in resource files");
      writer.WriteLine("Commands :");
      writer.WriteLine("Help");
      writer.WriteLine("   Display help");
      writer.WriteLine("   Usage: ico Help");
      writer.WriteLine("ExtractIco");
      writer.WriteLine("   Extracts an .ico from source (lnk or exe)");
      writer.WriteLine("   Usage: ico ExtractIco /Source <file> /Destination <file.ico>");
      writer.WriteLine("ExtractBmp");
      writer.WriteLine("   Extracts an .bmp from source (lnk, exe, ico, package.xml)");
      writer.WriteLine("   Usage: ico ExtractBmp /Source <file> [/Destination <file.bmp>]");
      writer.WriteLine("CreateDll");
      writer.WriteLine("   Extracts (bmp) .ico files from sources (lnk and/or exe OR ico) and then embeds them into a windows resource file");
      writer.WriteLine("   Usage: ico CreateDll /Sources <file1,file2> /Destination <file>");
      writer.WriteLine("Test");
      writer.WriteLine("   Puts this program thru its paces");
      writer.WriteLine("   Usage: ico Test [/TestFolder <testfolder>] [/NoTestCleanup]");
   }

   //----------------------------------------------------------------------------------------
   public static int RunCommand(Arguments arguments)
   {
      // Nothing changes this value, so every command that returns normally yields 0, and failures
      // leave as exceptions.
      long returnValue = 0;

      switch (arguments.Command)
      {
         case Command.ExtractIco:   // /source /destination
            // Missing options are replaced with empty strings, so they reach Ico's validation as
            // empty rather than null.
            Ico.ExtractIco(arguments.Source ?? "", arguments.Destination ?? "");
            break;

         case Command.ExtractBmp:   // /source   [/destination]
            // Destination stays null when absent, which skips both destination checks in
            // Ico.ExtractBmp.
            var icoBmpBytes = Ico.ExtractBmp(arguments.Source ?? "", arguments.Destination);

            if (icoBmpBytes != null)
            {
               // The bytes are printed as Base64 so they can be captured from stdout as well as
               // from the log.
               var data = Convert.ToBase64String(icoBmpBytes);
               Log.Info(data);
               Console.Out.WriteLine(data);
            }
            break;
            
         case Command.CreateDll: // /sources   /destination
            // The raw comma-separated string goes to the string overload, which splits and trims
            // it.
            Ico.CreateResourceDll(arguments.Sources ?? "", arguments.Destination ?? "");
            break;

         case Command.Test: // [/testFolder]    [/noTestCleanup]
            // The nullable flag counts only when it is explicitly true.
            Test.Run(arguments.TestFolder ?? "", arguments.NoTestCleanup == true);
            break;
         
         case Command.Help:
            PrintHelp(Log.ConsoleWriter);
            break;

         // Also reached when Command is null.
         default:
            throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
      }


      return (int)returnValue;
   }
}

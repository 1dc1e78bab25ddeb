/*
 * Entry point that passes the help, log and command callbacks over Arguments to the shared
 * console-app runner. RunCommand turns an AddObdetiaImport request into an import record and posts
 * it, while Help prints usage.
 */
using System;
using System.IO;
using garretec.log;
using garretec.system.console_app;

namespace receiver_client
{
   internal class Program
   {
      public static int Main(string[] args)
      {
         // Help is chosen when Command is Help, which Arguments sets by default, or when the Help
         // flag is true; a null flag counts as false.
         return garretec.system.console_app.Program.Main<Arguments,Program>(args, i => i.Command == Command.Help || (i.Help ?? false), i => i.LogLevel, i => i.LogPath, i=> i.Command?.ToString(), PrintHelp, RunCommand);
      }

      /// <summary>
      /// Writes usage to the given writer; RunCommand sends it to Log.ConsoleWriter.
      /// </summary>
      public static void PrintHelp(TextWriter writer)
      {
         writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
         writer.WriteLine("Usage    : receiver-client [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
         writer.WriteLine("Descr    : a tool to communicate with service profileunity receiver rest api");
         writer.WriteLine("Commands :");

         writer.WriteLine("Help");
         writer.WriteLine("   Display help");
         writer.WriteLine("   Usage: receiver-client Help");

         writer.WriteLine("AddObdetiaImport");
         writer.WriteLine("   Adds obdetia import data to the service");
         writer.WriteLine("   Usage: receiver-client AddObdetiaImport");
         writer.WriteLine("      /InstallerName <file> ");
         writer.WriteLine("      /Args <args>");
         writer.WriteLine("      /FileVersion <w.x.y.z>");
         writer.WriteLine("      /ProductVersion <w.x.y.z>");
         writer.WriteLine("      /Organization <org>");
         writer.WriteLine("      /ContactName <name>");
         writer.WriteLine("      /LicenseType <type>");
         writer.WriteLine("      /MaxUsers <int>");
         writer.WriteLine("      /ConcurrentLicense <lic>");
         writer.WriteLine("      /LicenseVersion <ver>");
         writer.WriteLine("      /SupportExpires <mm/dd/yyyy>");
         writer.WriteLine("      /DetailName1 <name>");
         writer.WriteLine("      /DetailValue1 <val>");
         writer.WriteLine("      /DetailName2 <name>");
         writer.WriteLine("      /DetailValue2 <val>");
         // Address is optional; RunCommand substitutes DefaultAddress when it is null.
         writer.WriteLine($"      [/Address <https://something>] (default is {ReceiverClient.DefaultAddress})");
      }

      public static int RunCommand(Arguments arguments)
      {
         long commandResult = 0;
         switch (arguments.Command)
         {
            // No license-server address, user or password is passed, so BuildObdetiaDataImport
            // skips the license lookup and license fields come only from these arguments.
            case Command.AddObdetiaImport: ReceiverClient.AddObdetiaDataImport(ReceiverClient.BuildObdetiaDataImport(
               installer: arguments.InstallerName,
               args: arguments.Args,
               fileVersion: arguments.FileVersion,
               productVersion: arguments.ProductVersion,
               organization: arguments.Organization,
               contactName: arguments.ContactName,
               licenseType: arguments.LicenseType,
               maxUsers: arguments.MaxUsers,
               concurrentLicense: arguments.ConcurrentLicense,
               licenseVersion: arguments.LicenseVersion,
               supportExpires: arguments.SupportExpires,
               detailName1: arguments.DetailName1,
               detailValue1: arguments.DetailValue1,
               detailName2: arguments.DetailName2,
               detailValue2: arguments.DetailValue2),
                                    address: arguments.Address ?? ReceiverClient.DefaultAddress);
               break;
            case Command.Help: PrintHelp(Log.ConsoleWriter); break;
            // A null Command, possible since the property is nullable, also lands here and throws.
            default: throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
         }
         // The result stays 0 for each command that completes; failures surface as exceptions.
         return (int)commandResult;
      }
   }
}

/*
 * Console entry point for the tool. Main passes the raw arguments to the shared console-app
 * runner, together with selectors for the help condition, log level, log path and command name,
 * plus the PrintHelp and RunCommand callbacks. RunCommand switches on the parsed command and calls
 * Lnk. The Get and Find results are written both to the log and to standard output. Test calls
 * Main again with argument lists it builds itself.
 */
using System;
using System.IO;
using System.Text.Json;
using garretec.log;
using garretec.system.console_app;

namespace lnk
{
    internal class Program
    {
        /// <summary>
        /// This marks the main thread as a single-threaded apartment, the COM threading model under
        /// which CreateLink creates its WshShell object.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Help is shown when the command is Help or when the Help flag is true.
            return global::garretec.system.console_app.Program.Main<Arguments, Program>(
                        args,
                        a => a.Command == Command.Help || (a.Help == true),
                        a => a.LogLevel,
                        a => a.LogPath,
                        a => a.Command?.ToString(),
                        PrintHelp,
                        RunCommand);
        }

        public static void PrintHelp(TextWriter writer)
        {
            writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
            writer.WriteLine($"Usage    : lnk [command] [arguments] [/LogPath <path>] [/LogLevel <level>]");
            writer.WriteLine($"Descr    : a tool to create .lnk files, or to retrieve information from them");
            writer.WriteLine($"Note     : /Args (if any) must be the last parameter and quotes must be escaped with \\");
            writer.WriteLine($"Example  : /Args \"/fred \\\"winning\\\" /tim 4 /win\"");
            writer.WriteLine($"Commands :");
            writer.WriteLine($"Help");
            writer.WriteLine($"   Display help");
            writer.WriteLine($"   Usage: lnk Help");
            writer.WriteLine($"Create");
            writer.WriteLine($"   Creates a shortcut");
            writer.WriteLine($"   Usage: lnk Create /File <file.lnk> /Target <file> [/Description <descr>] [/HotKey <hotkey>] [/IconIndex <n>] [/IconLocation <file>] [/WindowStyle <normal, maximized, minimized>] [/WorkingDirectory <path>] [/Args <args> (must be last)]");
            writer.WriteLine($"Get");
            writer.WriteLine($"   Retrieves shortcut data as json WinLink objects");
            writer.WriteLine($"   Usage: lnk Get /File <file.lnk>");
            writer.WriteLine($"   Usage: lnk Get /Files <file1.lnk,file2.lnk>");
            writer.WriteLine($"Find");
            writer.WriteLine($"   Retrieves a flat list of .lnk files found in default special folders (DesktopDirectory, CommonDesktopDirectory, StartMenu, CommonStartMenu)");
            writer.WriteLine($"   Usage: lnk Find");
            writer.WriteLine($"Test");
            writer.WriteLine($"   Puts this program thru its paces");
            writer.WriteLine($"   Usage: lnk Test [/TestFolder <testfolder>]");
        }

        internal static int RunCommand(Arguments arguments)
        {
            // exitCode is never changed here, so every command that returns normally yields 0.
            // Failures leave this method as exceptions.
            long  exitCode = 0;
            switch (arguments.Command)
            {                
                case Command.Create:
                    // A missing /File or /Target becomes an empty string, which Lnk.Create passes
                    // to Validate.IsNotNullOrEmpty.
                    Lnk.Create(arguments.File ?? "",
                               arguments.Target ?? "",
                               arguments.Args,
                               arguments.Description,
                               arguments.HotKey,
                               arguments.IconIndex,
                               arguments.IconLocation,
                               arguments.WindowStyle,
                               arguments.WorkingDirectory);
                    break;
                    
                case Command.Get:
                {
                    string response;
                    // /File takes precedence over /Files. If neither is given, the empty string
                    // makes GetAll return null, and the JSON output is then "null".
                    if (arguments.File != null)
                    {
                        response = JsonSerializer.Serialize(Lnk.Get(arguments.File!), new JsonSerializerOptions { WriteIndented = true });
                    }
                    else
                    {
                        response = JsonSerializer.Serialize(Lnk.GetAll(arguments.Files ?? ""), new JsonSerializerOptions { WriteIndented = true });
                    }
                    // The same JSON goes to the log and to the console. Test captures the console
                    // copy to read the shortcut back.
                    Log.Info(response);
                    Console.WriteLine(response);
                    break;
                }
                
                case Command.Find:
                {
                    // Find runs with the default desktop and Start menu folders, and this command
                    // takes no folder option.
                    var files = Lnk.Find();
                    files.ForEach(Log.Info);
                    files.ForEach(Console.WriteLine);
                    break;
                }
                case Command.Test:
                    // TestFolder may be null here. Test.Run substitutes a default folder on the
                    // desktop in that case.
                    Test.Run(arguments.TestFolder!);
                    break;
                
                case Command.Help:
                    PrintHelp(Log.ConsoleWriter);
                    break;
                
                default:
                    // This is reached only for a parsed command value that has no case above.
                    throw new ArgumentException($"unrecognized command : '{arguments.Command}'");
            }
            return (int)exitCode;
        }
    }
}

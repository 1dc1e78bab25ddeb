/*
 * Runs the system-restore console tool. Main hands the shared console host a help predicate, log
 * level and log path selectors, and Parse. Parse reads the arguments once as CommandArgs and
 * requires administrator rights for everything except help. It then picks the command by its
 * Command and SubCommand pair, parses the arguments again into that command's args type, and
 * returns a deferred function. Each command method maps missing options to defaults, calls
 * SystemRestore and returns the exit code, which is 0 for every command except Get LastStatus.
 */
using garretec.arg_parser;
using garretec.log;
using garretec.system.console_app;
using garretec.system.security.principal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace system_restore;

class Program {
    public static int Main(string[] args) {
        // The first lambda is true for the Help command or for a /? or /h flag on any command. The
        // last lambda, Parse, supplies the shared args, the typed args and the function to run.
        return garretec.system.console_app.Program.Main<CommandArgs, Program>(args, a => a.Command == Command.Help || a.Help == true, a => a.LogLevel, a => a.LogPath, Parse);
    }

    private static void Parse(string[] args, out CommandArgs commandArgs, out object functionArgs, out Func<int> function) {
        // This first pass only fills the shared fields. The options of each command are read by
        // the typed parse in its branch below.
        commandArgs = Args.Parse<CommandArgs>(args, true);

        // Help is exempt from this check. Every other command stops here with a logged error and
        // an exception before any branch below runs.
        if (commandArgs.Command != Command.Help && !Identity.IsAdministrator()) {
            Log.Error("this program must be run with administrator privileges");
            throw new Exception("this program must be run with administrator privileges");
        }

        // Help is tested before the command pairs. The shared args double as the function args,
        // since help reads no other options.
        if (commandArgs.Command == Command.Help) {
            functionArgs = commandArgs;
            function = () => {
                PrintHelp(Log.ConsoleWriter);
                return 0;
            };
            return;
        }

        // Branches are tried in order and the first match wins. Each one reparses all arguments
        // into its own type and captures that in a closure, so nothing runs until the host calls
        // function.
        if (commandArgs.SubCommand == Subcommand.RestorePoint && commandArgs.Command == Command.Add) {
            var funcArgs = Args.Parse<AddRestorePointArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return AddRestorePoint(funcArgs);
            };
            return;
        }

        if (commandArgs.SubCommand == Subcommand.RestorePoint && commandArgs.Command == Command.Remove) {
            var funcArgs = Args.Parse<RemoveRestorePointArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return RemoveRestorePoint(funcArgs);
            };
            return;
        }

        if (commandArgs.SubCommand == Subcommand.RestorePoint && commandArgs.Command == Command.List) {
            var funcArgs = Args.Parse<ListRestorePointArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return ListRestorePoint();
            };
            return;
        }

        if (commandArgs.SubCommand == Subcommand.RestorePoint && commandArgs.Command == Command.Get) {
            var funcArgs = Args.Parse<GetRestorePointArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return GetRestorePoint(funcArgs);
            };
            return;
        }

        // Enable, Disable, Restore and Restart match on Command alone, so any SubCommand given
        // with them is accepted and ignored.
        if (commandArgs.Command == Command.Enable) {
            var funcArgs = Args.Parse<EnableArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return Enable(funcArgs);
            };
            return;
        }

        if (commandArgs.Command == Command.Disable) {
            var funcArgs = Args.Parse<DisableArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return Disable(funcArgs);
            };
            return;
        }

        // Set and Get are shared by Frequency, LastStatus and DisableSr, so these branches also
        // test SubCommand. Set LastStatus, for example, matches none of them and reaches the
        // throw.
        if (commandArgs.SubCommand == Subcommand.Frequency && commandArgs.Command == Command.Set) {
            var funcArgs = Args.Parse<SetFrequencyArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return SetFrequency(funcArgs);
            };
            return;
        }

        if (commandArgs.SubCommand == Subcommand.Frequency && commandArgs.Command == Command.Get) {
            var funcArgs = Args.Parse<GetFrequencyArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return GetFrequency(funcArgs);
            };
            return;
        }

        if (commandArgs.Command == Command.Restore) {
            var funcArgs = Args.Parse<RestoreArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return Restore(funcArgs);
            };
            return;
        }

        if (commandArgs.Command == Command.Restart) {
            var funcArgs = Args.Parse<RestartArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return Restart(funcArgs);
            };
            return;
        }

        if (commandArgs.SubCommand == Subcommand.LastStatus && commandArgs.Command == Command.Get) {
            var funcArgs = Args.Parse<GetLastStatusArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return GetLastStatus(funcArgs);
            };
            return;
        }

        if (commandArgs.SubCommand == Subcommand.DisableSr && commandArgs.Command == Command.Set) {
            var funcArgs = Args.Parse<SetDisableSrArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return SetDisableSr(funcArgs);
            };
            return;
        }

        if (commandArgs.SubCommand == Subcommand.DisableSr && commandArgs.Command == Command.Get) {
            var funcArgs = Args.Parse<GetDisableSrArgs>(args, false);
            functionArgs = funcArgs;
            function = () => {
                return GetDisableSr(funcArgs);
            };
            return;
        }

        // Reached for any pair no branch takes, such as Add without RestorePoint, or Get with no
        // SubCommand. The message names both values.
        throw new ArgumentException($"unexpected command '{commandArgs.Command}' subcommand '{commandArgs.SubCommand}'");
    }

    /// <summary>
    /// Writes usage to the given writer. The EventType and RestoreType lines list every member of
    /// those enums, so new members appear without edits here.
    /// </summary>
    public static void PrintHelp(TextWriter writer) {
        writer.WriteLine($"App      : {typeof(Program).Assembly.GetName().Name} v{typeof(Program).Assembly.GetName().Version}");
        writer.WriteLine($"Usage         : system-restore [command] [subcommand] [arguments] [/LogPath <path>] [/LogLevel <level>]");
        writer.WriteLine($"Descr         : a tool to create restore points and restore to them");
        writer.WriteLine($"Note          : this program must be run with administrator privileges");
        writer.WriteLine($"EvenTypes     : {String.Join(", ", Enum.GetValues<EventType>())}");
        writer.WriteLine($"RestoreTypes  : {String.Join(", ", Enum.GetValues<RestoreType>())}");
        writer.WriteLine($"Recommended   : {EventType.BeginSystemChange} {RestoreType.Checkpoint}");
        writer.WriteLine($"Typical Usage : 1. Enable /VolumeLetter \"\" /WaitTilEnabled true");
        writer.WriteLine($"                2. Set Frequency /Frequency 0 (system will now not ignore restore point creation just because there was another created recently)");
        writer.WriteLine($"                3. Add RestorePoint /Description \"my first checkpoint\" /EventType \"BeginSystemChange\" /RestoreType \"Checkpoint\"");
        writer.WriteLine($"                4. Restore /Description \"my first checkpoint\"");
        writer.WriteLine($"                5. Restart");
        writer.WriteLine($"Commands :");
        writer.WriteLine($"Help");
        writer.WriteLine($"   Display help");
        writer.WriteLine($"   Usage: system-restore Help");
        writer.WriteLine($"");
        writer.WriteLine($"Add RestorePoint");
        writer.WriteLine($"   Adds a new restore point");
        writer.WriteLine($"   Usage: system-restore Add RestorePoint");
        writer.WriteLine($"          /Description <descr>");
        writer.WriteLine($"          /EventType <eventType>");
        writer.WriteLine($"          /RestoreType <restoreType>");
        writer.WriteLine($"Remove RestorePoint");
        writer.WriteLine($"   Removes a restore point");
        writer.WriteLine($"          /Description <descr> OR /SequenceNumber <int>");
        writer.WriteLine($"List RestorePoint");
        writer.WriteLine($"   Lists RestorePoints on the machine");
        writer.WriteLine($"   Usage: system-restore List RestorePoint");
        writer.WriteLine($"Get RestorePoint");
        writer.WriteLine($"   Gets a RestorePoint");
        writer.WriteLine($"   Usage: system-restore Get RestorePoint");
        writer.WriteLine($"          /Description <descr> OR /SequenceNumber <int>");
        writer.WriteLine($"");
        writer.WriteLine($"Enable");
        writer.WriteLine($"   Enables restore points on a volume");
        writer.WriteLine($"   Usage: system-restore Enable");
        writer.WriteLine($"          [/VolumeLetter <c:\\>] (default empty string \"\", means all)");
        writer.WriteLine($"          [/WaitTilEnabled <bool>] (default true)");
        writer.WriteLine($"Disable");
        writer.WriteLine($"   Disables restore points on a volume");
        writer.WriteLine($"   Usage: system-restore Disable");
        writer.WriteLine($"          [/VolumeLetter <c:\\>] (default empty string \"\", means all)");
        writer.WriteLine($"");
        writer.WriteLine($"Set Frequency");
        writer.WriteLine($"   Sets the frequency that restore points are allowed to be created");
        writer.WriteLine($"   Note zero means unlimited");
        writer.WriteLine($"   Usage: system-restore Set Frequency");
        writer.WriteLine($"          /Frequency <int>");
        writer.WriteLine($"Get Frequency");
        writer.WriteLine($"   Gets the frequency that restore points are allowed to be created");
        writer.WriteLine($"   Usage: system-restore Get Frequency");
        writer.WriteLine($"");
        writer.WriteLine($"Restore");
        writer.WriteLine($"   Restores to a restore point");
        writer.WriteLine($"   Usage: system-restore Restore");
        writer.WriteLine($"          /Description <descr> OR /SequenceNumber <int>");
        writer.WriteLine($"");
        writer.WriteLine($"Restart");
        writer.WriteLine($"   Restarts the machine");
        writer.WriteLine($"   Usage: system-restore Restart");
        writer.WriteLine($"          [/WaitSec <sec>] (default 15)");
        writer.WriteLine($"Get LastStatus");
        writer.WriteLine($"   Gets the status of the last restore: Failed (0), Successful (1), Interrupted (2)");
        writer.WriteLine($"   Usage: system-restore Get LastStatus");
    }

    /// <summary>
    /// Missing options fall back to BeginSystemChange and Checkpoint. A missing description becomes
    /// "", which SystemRestore.AddRestorePoint then checks with Validate.IsNotNullOrEmpty.
    /// </summary>
    public static int AddRestorePoint(AddRestorePointArgs arguments) {
        SystemRestore.AddRestorePoint(arguments.Description ?? "", arguments.EventType ?? EventType.BeginSystemChange, arguments.RestoreType ?? RestoreType.Checkpoint);
        return 0;
    }

    /// <summary>
    /// A non-empty description takes precedence over a sequence number. When neither is given, -1
    /// is passed on to SRRemoveRestorePoint.
    /// </summary>
    public static int RemoveRestorePoint(RemoveRestorePointArgs arguments) {
        if (!String.IsNullOrEmpty(arguments.Description)) {
            SystemRestore.DeleteRestorePoint(arguments.Description);
        } else {
            SystemRestore.DeleteRestorePoint(arguments.SequenceNumber ?? -1);
        }
        return 0;
    }

    /// <summary>
    /// Enums are written as their names through JsonStringEnumConverter. The indented JSON goes
    /// both to the debug log and to standard output.
    /// </summary>
    public static int ListRestorePoint() {
        var str = JsonSerializer.Serialize(SystemRestore.ListRestorePoints(), new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } });
        Log.Debug(str);
        Console.WriteLine(str);
        return 0;
    }

    /// <summary>
    /// Uses the same lookup order as RemoveRestorePoint. When nothing matches, rp is null, the JSON
    /// written is null, and the exit code is still 0.
    /// </summary>
    public static int GetRestorePoint(GetRestorePointArgs arguments) {
        RestorePoint? rp;
        if (!String.IsNullOrEmpty(arguments.Description)) {
            rp = SystemRestore.GetRestorePoint(arguments.Description);
        } else {
            rp = SystemRestore.GetRestorePoint(arguments.SequenceNumber ?? -1);
        }
        var str = JsonSerializer.Serialize(rp, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } });
        Log.Debug(str);
        Console.WriteLine(str);
        return 0;
    }

    /// <summary>
    /// An empty volume letter and waiting for enablement are the defaults here, matching the
    /// defaults printed by PrintHelp.
    /// </summary>
    public static int Enable(EnableArgs arguments) {
        SystemRestore.Enable(arguments.VolumeLetter ?? "", arguments.WaitTilEnabled ?? true);
        return 0;
    }

    public static int Disable(DisableArgs arguments) {
        SystemRestore.Disable(arguments.VolumeLetter ?? "");
        return 0;
    }

    /// <summary>
    /// Frequency is passed through as a nullable value. An omitted /Frequency therefore reaches
    /// SetFrequency as null, which deletes the registry value instead of applying the parameter's
    /// default of 0.
    /// </summary>
    public static int SetFrequency(SetFrequencyArgs arguments) {
        SystemRestore.SetFrequency(arguments.Frequency);
        return 0;
    }

    /// <summary>
    /// Writes with no newline. A missing or non-numeric registry value prints nothing, because n is
    /// null.
    /// </summary>
    public static int GetFrequency(GetFrequencyArgs arguments) {
        var n = SystemRestore.GetFrequency();
        Log.Debug(n?.ToString());
        Console.Write(n);
        return 0;
    }

    /// <summary>
    /// The sequence number is used only when no description is given and a number is present.
    /// Otherwise the description path runs, even with "" when both are missing, and
    /// SystemRestore.Restore checks that text with Validate.IsNotNullOrEmpty.
    /// </summary>
    public static int Restore(RestoreArgs arguments) {
        if (String.IsNullOrEmpty(arguments.Description) && arguments.SequenceNumber.HasValue) {
            SystemRestore.Restore(arguments.SequenceNumber.Value);
        } else {
            SystemRestore.Restore(arguments.Description ?? "");
        }
        return 0;
    }

    /// <summary>
    /// The delay defaults to 15 seconds. This returns as soon as the shutdown command has been
    /// started.
    /// </summary>
    public static int Restart(RestartArgs arguments) {
        SystemRestore.RestartMachine(arguments.WaitSec ?? 15);
        return 0;
    }

    /// <summary>
    /// Unlike the other commands, the exit code is the status itself cast to int, and nothing is
    /// written to standard output.
    /// </summary>
    public static int GetLastStatus(GetLastStatusArgs arguments) {
        var rc = SystemRestore.GetLastRestoreStatus();
        Log.Debug(rc.ToString());
        return (int)rc;
    }

    /// <summary>
    /// A missing /DisableSr arrives as null and is written as 0, the same as false.
    /// </summary>
    public static int SetDisableSr(SetDisableSrArgs arguments) {
        SystemRestore.SetDisableSr(arguments.DisableSr);
        return 0;
    }

    /// <summary>
    /// Reads the policy value and prints it with the same rules as GetFrequency, so a missing value
    /// prints nothing.
    /// </summary>
    public static int GetDisableSr(GetDisableSrArgs arguments) {
        var n = SystemRestore.GetDisableSr();
        Log.Debug(n?.ToString());
        Console.Write(n);
        return 0;
    }
}

using garretec.log;
using System.Diagnostics;
using system_restore;

namespace britenex.Internal;

internal static class SystemRestoreUtil
{
    private static readonly bool Disabled = false;
    private static readonly bool Debug = false;

    internal const string SystemRestoreDescription = "Obdetia System Restore Point";
    internal const int SystemRestoreRestartWaitSec = 10;
    private const string PackageCreateRestoreTokenFile = @"c:\windows\temp\obdetia\obdetia-packager.restore.token";

    public static void Backup(bool noSystemRestore, string description, string altRestoreCmd, string altRestoreCmdArgs)
    {
        Log.MethodParams(noSystemRestore, description, altRestoreCmd, Log.Redact(altRestoreCmdArgs));
        // don't backup if using the alternate
        if (string.IsNullOrEmpty(altRestoreCmd)) SysBackup(noSystemRestore, description);
    }

    public static void Restore(bool noSystemRestore, string description, int waitSec, string altRestoreCmd, string altRestoreCmdArgs)
    {
        Log.MethodParams(noSystemRestore, description, waitSec, altRestoreCmd, Log.Redact(altRestoreCmdArgs));
        // restore
        if (string.IsNullOrEmpty(altRestoreCmd))
            SysRestore(noSystemRestore, description, waitSec);
        else
            AltRestore(altRestoreCmd, altRestoreCmdArgs);
    }

    public static void SysBackup(bool noSystemRestore, string description)
    {
        Log.MethodParams(noSystemRestore, description);
        // return if disabled
        if (Debug) { Log.Debug("   Debug is true, done"); return; }
        if (Disabled) { Log.Debug("   Disabled is true, done"); return; }
        if (noSystemRestore) { Log.Debug("   noSystemRestore is true, done"); return; }
        // allow for system restore
        SystemRestore.SetDisableSr(false);
        SystemRestore.Enable("", true);
        SystemRestore.SetFrequency();
        // replace an old restore point, if exists
        if (SystemRestore.GetRestorePoint(description) != null)
            SystemRestore.DeleteRestorePoint(description);
        // create a new restore point
        SystemRestore.AddRestorePoint(description, EventType.BeginSystemChange, RestoreType.Checkpoint);
    }

    public static void SysRestore(bool noSystemRestore, string description, int waitSec)
    {
        Log.MethodParams(noSystemRestore, description, waitSec);
        // return if disabled
        if (Debug) { Log.Debug("   Debug is true, done"); return; }
        if (Disabled) { Log.Debug("   Disabled is true, done"); return; }
        if (noSystemRestore) { Log.Debug("   noSystemRestore is true, done"); return; }
        // add a token file so the reveiver can take and restore us correctly
        CreateRestoreTokenFile(PackageCreateRestoreTokenFile, description);
        // restore, if there is a system restore point
        if (SystemRestore.GetRestorePoint(description) == null)
        {
            Log.Warn($"  could not find restore point, done");
            return;
        }
        SystemRestore.Restore(description);
        SystemRestore.RestartMachine(waitSec);
    }

    public static void AltRestore(string altRestoreCmd, string altRestoreCmdArgs)
    {
        Log.MethodParams(altRestoreCmd, Log.Redact(altRestoreCmdArgs));
        // exit if empty
        if (string.IsNullOrEmpty(altRestoreCmd)) { Log.Debug("   altRestoreCmd is null or empty, done"); return; }
        // just start the process and allow the system, if possible, to take over
        ProcessStart(altRestoreCmd, altRestoreCmdArgs);
    }

    private static void ProcessStart(string file, string args)
    {
        Log.MethodParams(file, Log.Redact(args));
        using var process = new Process();
        process.StartInfo.UseShellExecute = true;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.FileName = file;
        process.StartInfo.Arguments = args ?? "";
        process.Start();
        Log.Debug($"   SystemRestoreUtil.ProcessStart End");
    }

    private static void CreateRestoreTokenFile(string file, string content)
    {
        Log.MethodParams(file, content);
        file = Environment.ExpandEnvironmentVariables(file);
        if (File.Exists(file)) File.Delete(file);
        var dir = Path.GetDirectoryName(file);
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        // create a token file, so our restart will signal to do a system restore
        File.WriteAllText(file, content);
    }
}

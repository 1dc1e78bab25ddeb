/*
 * Wraps Windows System Restore operations in static methods that Program calls. Restore point work
 * goes through SystemRestoreUtil, except removal, which calls SRRemoveRestorePoint in SrClient.dll
 * directly. Creation frequency and the DisableSR policy are read and written in the registry under
 * HKLM. Lookups by description or sequence number scan the full list from ListRestorePoints on
 * each call. The description overloads resolve to a sequence number before acting.
 */
using garretec.log;
using garretec.system.service_process;
using garretec.system.validation;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace system_restore;

public static class SystemRestore {
    /// <summary>
    /// The code treats a return of 0 as success and any other value as a Win32 error code, which
    /// DeleteRestorePoint turns into a message.
    /// </summary>
    [DllImport("SrClient.dll")]
    public static extern int SRRemoveRestorePoint(int index);

    public static void Enable(string volumeLetter, bool waitTilEnabled) {
        Log.MethodParams(volumeLetter, waitTilEnabled);
        // System Restore relies on the shadow copy services, so a Disabled swprv or VSS service is
        // set to Manual before enabling. Any other start mode is left as it is.
        if (Service.GetStartMode("swprv") == ServiceStartMode.Disabled) {
            Service.SetStartMode("swprv", ServiceStartMode.Manual);
        }
        if (Service.GetStartMode("VSS") == ServiceStartMode.Disabled) {
            Service.SetStartMode("VSS", ServiceStartMode.Manual);
        }
        SystemRestoreUtil.Enable(volumeLetter, waitTilEnabled);
    }

    public static void Disable(string volumeLetter) {
        Log.MethodParams(volumeLetter);
        SystemRestoreUtil.Disable(volumeLetter);
    }

    public static void Restore(string description) {
        Log.MethodParams(description);
        Validate.IsNotNullOrEmpty(description, nameof(description));
        // Unlike DeleteRestorePoint, a description with no match throws here instead of being
        // ignored.
        var rp = GetRestorePoint(description) ?? throw new Exception("could not find restore point with description '" + description + "'");
        Restore(rp.SequenceNumber);
    }

    public static void Restore(int sequenceNumber) {
        Log.MethodParams(sequenceNumber);
        SystemRestoreUtil.Restore(sequenceNumber);
    }

    public static int? GetFrequency() {
        Log.MethodParams();
        using var key = Registry.LocalMachine.OpenSubKey(@"software\microsoft\windows nt\currentversion\SystemRestore");
        // The value is read as an object, turned into text and parsed. A missing key, a missing
        // value or non-numeric text therefore all give null.
        if (Int32.TryParse(key?.GetValue("SystemRestorePointCreationFrequency")?.ToString(), out var value)) {
            return value;
        }
        return null;
    }

    public static void SetFrequency(int? frequency = 0) {
        Log.MethodParams();
        // OpenSubKey returns null for a missing key. When the key is absent, nothing is written or
        // deleted and no error is raised.
        using var key = Registry.LocalMachine.OpenSubKey(@"software\microsoft\windows nt\currentversion\SystemRestore", RegistryKeyPermissionCheck.ReadWriteSubTree);
        if (frequency == null) {
            // Passing false means no exception is thrown when the value is already absent.
            key?.DeleteValue("SystemRestorePointCreationFrequency", false);
            return;
        }
        key?.SetValue("SystemRestorePointCreationFrequency", frequency, RegistryValueKind.DWord);
    }

    public static int? GetDisableSr() {
        Log.MethodParams();
        using var key = Registry.LocalMachine.OpenSubKey(@"software\policies\microsoft\windows nt\SystemRestore");
        if (Int32.TryParse(key?.GetValue("DisableSR")?.ToString(), out var value)) {
            return value;
        }
        return null;
    }

    public static void SetDisableSr(bool? disableSr) {
        Log.MethodParams(disableSr);
        using var key = Registry.LocalMachine.OpenSubKey(@"software\policies\microsoft\windows nt\SystemRestore", RegistryKeyPermissionCheck.ReadWriteSubTree);
        // Both false and null write 0; only true writes 1.
        key?.SetValue("DisableSR", disableSr == true ? 1 : 0, RegistryValueKind.DWord);
    }

    public static void AddRestorePoint(string description, EventType eventType, RestoreType restoreType) {
        Log.MethodParams(description, eventType, restoreType);
        Validate.IsNotNullOrEmpty(description, nameof(description));
        SystemRestoreUtil.CreateRestorePoint(description, eventType, restoreType);
    }

    public static void DeleteRestorePoint(string description) {
        Log.MethodParams(description);
        var rp = GetRestorePoint(description);
        if (rp == null) {
            // A description with no match is logged and ignored, so removal by name does not fail
            // the command.
            Log.Info("could not find restore point with description '" + description + "'");
            return;
        }
        DeleteRestorePoint(rp.SequenceNumber);
    }

    public static void DeleteRestorePoint(int sequenceNumber) {
        Log.MethodParams(sequenceNumber);
        int rc = SRRemoveRestorePoint(sequenceNumber);
        if (rc == 0) {
            return;
        }
        var ex = new Win32Exception(rc);
        // Win32Exception is used only to look up the system message for rc. It is never thrown.
        throw new Exception($"DeleteRestorePoint failed, errorCode was: '{rc}', message was: {ex.Message}.");
    }

    public static RestorePoint? GetRestorePoint(int sequenceNumber) {
        Log.MethodParams(sequenceNumber);
        // Returns the first point whose sequence number matches, or null if none does.
        return ListRestorePoints().FirstOrDefault(x => sequenceNumber == x.SequenceNumber);
    }

    public static RestorePoint? GetRestorePoint(string description) {
        Log.MethodParams(description);
        Validate.IsNotNullOrEmpty(description, nameof(description));
        // Matching ignores case under the invariant culture. With duplicate descriptions the first
        // in list order wins, so Restore and DeleteRestorePoint by name act on that one.
        return ListRestorePoints().FirstOrDefault(x => description.Equals(x.Description, StringComparison.InvariantCultureIgnoreCase));
    }

    public static List<RestorePoint> ListRestorePoints() {
        Log.MethodParams();
        return SystemRestoreUtil.ListRestorePoints();
    }

    public static void RestartMachine(int waitSec) {
        Log.MethodParams();
        // For shutdown, -f forces open applications closed, -r restarts the machine and -t sets
        // the delay in seconds. Process.Start does not wait for the command to finish.
        Process.Start(new ProcessStartInfo {
            WindowStyle = ProcessWindowStyle.Hidden,
            FileName = "cmd",
            Arguments = $"/C shutdown -f -r -t {waitSec}"
        });
    }

    public static RestoreStatus GetLastRestoreStatus() {
        Log.MethodParams();
        return SystemRestoreUtil.GetLastRestoreStatus();
    }
}

/*
 * Forwards each restore operation to MsManagementInfraSystemRestoreUtil. This is the single layer
 * through which SystemRestore's restore point calls pass.
 */
using Microsoft.Management.Infrastructure;
using System;
using System.Collections.Generic;

namespace system_restore;

static class SystemRestoreUtil {
    public static List<RestorePoint> ListRestorePoints() {
        return MsManagementInfraSystemRestoreUtil.ListRestorePoints();
    }

    public static void CreateRestorePoint(string description, EventType eventType, RestoreType restoreType) {
        MsManagementInfraSystemRestoreUtil.CreateRestorePoint(description, eventType, restoreType);
    }

    public static void Restore(int sequenceNumber) {
        MsManagementInfraSystemRestoreUtil.Restore(sequenceNumber);
    }

    public static void Enable(string volumeLetter, bool waitTilEnabled) {
        MsManagementInfraSystemRestoreUtil.Enable(volumeLetter, waitTilEnabled);
    }

    public static void Disable(string volumeLetter) {
        MsManagementInfraSystemRestoreUtil.Disable(volumeLetter);
    }

    public static RestoreStatus GetLastRestoreStatus() {
        // Converts the status by name: the returned value's text is parsed into RestoreStatus. A
        // name that RestoreStatus lacks makes Enum.Parse throw.
        return Enum.Parse<RestoreStatus>(MsManagementInfraSystemRestoreUtil.GetLastRestoreStatus().ToString());
    }
}

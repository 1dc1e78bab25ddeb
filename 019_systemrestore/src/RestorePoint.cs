/*
 * Holds one restore point as returned by SystemRestoreUtil.ListRestorePoints and serialized to
 * JSON by Program. Description starts empty, so a new instance never has a null description.
 */
using System;

namespace system_restore;

public class RestorePoint {
    public RestorePoint() {
        Description = "";
    }

    public string Description { get; set; }
    public RestoreType RestoreType { get; set; }
    public int SequenceNumber { get; set; }
    public EventType EventType { get; set; }
    public DateTime CreationTime { get; set; }

    public override string ToString() {
        return $"SequenceNumber: {SequenceNumber} Description: {Description} RestoreType: {RestoreType} EventType: {EventType} CreationTime: {CreationTime}";
    }
}

/*
 * Describes one launch job: package and VHD locations, target binary and arguments, user SID,
 * shortcuts, isolation flags and the sessions it applies to. AllowedSessions follows the same rule
 * as VirtualFsEntry: -1 alone means host only, and adding a real session replaces it with 0 plus
 * that session.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VirtFsService.Model;

public class JitCut
{
    /// <summary>
    /// Static, so AddSession and RemoveAllowedSession on every JitCut instance share one lock.
    /// Direct use of the AllowedSessions list bypasses it.
    /// </summary>
    private static readonly object LockObject = new object();

    public JitCut()
    {
        // Each instance gets a new GUID string as its Id, which the setter can replace.
        Id = Guid.NewGuid().ToString();
    }

    public string Id { get; set; }
    public string PackagePath { get; set; }
    public string VhdMountDir { get; set; }
    public string VhdPath { get; set; }
    public string UserSid { get; set; }
    public string TargetBinary { get; set; }

    public string TargetArgs { get; set; }

    public List<int> AllowedSessions { get; set; } = new() { -1 };
    public List<ShortCutInfo> Shortcuts { get; set; } = new();
    public int SessionId { get; set; }
    
    public bool Isolate { get; set; }
    
    public bool IsolationPreWarm { get; set; }
    public bool HighlightIsolationWindow { get; set; }
    
    /// <summary>
    /// Example: {-1} plus 2 gives {0, 2}, and adding 2 again changes nothing.
    /// </summary>
    public void AddSession(int session)
    {
        lock (LockObject)
        {
            if (session == -1)
            {
                // Make host only session aware
                AllowedSessions.Clear();
                AllowedSessions.Add(-1);
                return;
            }

            if (AllowedSessions.Contains(-1))
            {
                AllowedSessions.Remove(-1);
            }

            if (!AllowedSessions.Contains(0))
            {
                AllowedSessions.Add(0);
            }

            if (!AllowedSessions.Contains(session))
            {
                AllowedSessions.Add(session);
            }
        }
    }

    public bool RemoveAllowedSession(int session)
    {
        lock (LockObject)
        {
            return AllowedSessions.Remove(session);
        }
    }
}

/*
 * Applies a CAP's registry entries and profile items to users who already have open sessions. It
 * walks the sessions that SessionUtil lists and skips session 0, IDs of 65536 and above,
 * LocalSystem, and any SID in the exclusion list. For each remaining user it sets the registry
 * manager's current user SID and adds every entry. It then passes a clone of each profile item to
 * the file system manager under the user name resolved from that SID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using log4net;
using Ninject.Extensions.Logging;
using VirtFsService.CapSupport;
using VirtFsService.Model;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using VirtFsService.VirtualFs;
using static VirtFsService.CapSupport.CapFileStream;


namespace VirtFsService.VirtualReg
{
  public class CurrentUserManager : ICurrentUserManager
  {
    /// <summary>
    /// Every value of the WellKnownSidType enum, read once. IsWellKnownSid tests a SID against each
    /// value and returns true on the first match.
    /// </summary>
    private static readonly WellKnownSidType[] _wellKnownSids =
        (WellKnownSidType[])Enum.GetValues(typeof(WellKnownSidType));

    private readonly ILogger _logger;
    private readonly IVirtualRegManager _regManager;
    private readonly IVirtualFsManager _fsManager;
    private const string LocalSystemSID = "S-1-5-18";

    public bool IsWellKnownSid(SecurityIdentifier sid)
    {
      foreach (var wellKnownSid in _wellKnownSids)
      {
        if (sid.IsWellKnown(wellKnownSid))
          return true;
      }
      return false;
    }

    /// <summary>
    /// logger and regManager must be non-null; fsManager is stored without a check.
    /// </summary>
    public CurrentUserManager(ILogger logger, IVirtualRegManager regManager, IVirtualFsManager fsManager)
      {
        if (logger == null) throw new ArgumentNullException(nameof(logger));
        if (regManager == null) throw new ArgumentNullException(nameof(regManager));
        _logger = logger;
        _regManager = regManager;
        _fsManager = fsManager;
      }

    public void AddEntriesToExistingUsers(string capFilePath,
        IEnumerable<RegistryEntry> entries, List<VirtualFsEntry> profileItems, IEnumerable<string> excludedSids)
    {
      // entries and excludedSids are counted here and enumerated again for each session, so both
      // must support repeated enumeration.
      _logger.Info ($"Adding: {entries.Count ()} registry entries to existing user's registry hive. " +
                    $"Excluding: {excludedSids.Count()} SIDs.");
      var sessions = SessionUtil.ListSessions();
      _logger.Info ($"Located: {sessions.Count} existing sessions.");
      foreach (var session in sessions)
      {
        if (session.SessionId == 0)
          continue;
        if (session.SessionId >= 65536)
        {
          _logger.Debug ($"Skipping session ID: {session.SessionId} as it is not a user session.");
          continue;
        }
        try
        {
          var sessionUserSid = SessionUtil.GetUserSid((uint)session.SessionId);
          _logger.Debug ($"Located user SID: {sessionUserSid} for session ID: {session.SessionId}.");
          if (sessionUserSid.Equals(LocalSystemSID, StringComparison.OrdinalIgnoreCase))
          {
            _logger.Debug ($"Skipping session ID: {session.SessionId} as it is the local system account.");
            continue;
          }
          if (excludedSids.Any(s => s.Equals(sessionUserSid, StringComparison.OrdinalIgnoreCase)))
          {
            _logger.Debug ($"Skipping SID: {sessionUserSid} for session: {session.SessionId} as it is excluded.");
            continue;
          }
          // Shared state on the registry manager. It is set before each user's entries are added
          // and still holds the last processed user's SID after the loop ends.
          _regManager.CurrentUserSid = sessionUserSid;
          foreach (var entry in entries)
          {
            _logger.Debug (
              $"Adding registry entry: {entry.key_name} value: {entry.value_name} to session ID: {session.SessionId}.");
            _regManager.AddRegEntry(capFilePath, entry, -1, -1);
          }

          var userName = ProfileUtil.GetUserNameFromSid(sessionUserSid);
          // Without a user name, the profile items are skipped for this session, but its registry
          // entries have already been added above.
          if (string.IsNullOrEmpty(userName))
          {
            _logger.Error($"Unable to determine user name from SID: {sessionUserSid}. Skipping profile item.");
            continue;
          }

          foreach (var item in profileItems)
          {
            _logger.Debug($"Adding profile item: {item.Path} to session ID: {session.SessionId}.");
            // Each call receives item.Clone() rather than the list's own instance, which is reused
            // for every session.
            _fsManager.HandleProfileItem(item.Clone(), userName);
          }
        }
        catch (Exception ex)
        {
          // An exception affects only the current session; the loop continues with the next one.
          _logger.Error($"Error processing registry entries for session ID: {session.SessionId}. Error: {ex}");
        }
      }
    }
  }
}

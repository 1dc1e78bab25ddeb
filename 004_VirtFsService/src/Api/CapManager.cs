/*
 * Keeps an in-memory registry of active caps, keyed by cap path and compared case-insensitively,
 * and lets callers fill in and query each cap's ActiveCapInfo. The ConcurrentDictionary decides
 * which paths are registered, while one lock object guards changes to the lists and fields inside
 * each ActiveCapInfo. AddOrUpdateCapInfo is the only method that creates entries, and it raises
 * CapAdded for new ones. Every other setter quietly does nothing, or only logs, when the path is
 * not registered, so a cap must be added before its details are set. Some setters replace a list
 * outright and others append to the stored one.
 */
using System.Collections.Concurrent;
using System.Reflection;
using log4net;
using VirtFsService.CapSupport;
using VirtFsService.Model;
using VirtFsService.Util;
using VirtFsService.VirtualFs;
using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService.Api;

/// <summary>
/// Class <c>CapManager</c> manages all active caps on the system.
/// </summary>
public class CapManager : ICapManager
{
    private static readonly log4net.ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// A single lock is shared by all entries, so an update to one cap blocks updates to every
    /// other cap. Plain dictionary lookups and removals do not take it.
    /// </summary>
    private object _lockObject = new object();

    private RecycleManager _recycleManager = new RecycleManager();

    /// <summary>
    /// Key: Path to the CAP. Value: Active cap info.
    /// </summary>
    public ConcurrentDictionary<string, ActiveCapInfo> CapList { get; set; } =
        new ConcurrentDictionary<string, ActiveCapInfo>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised only when a new path is added successfully; updating an existing entry does not raise
    /// it.
    /// </summary>
    public event Action CapAdded;

    /// <summary>
    /// existingInfo is the entry that was already registered, or null when a new entry was created
    /// or the add failed.
    /// </summary>
    public void AddOrUpdateCapInfo(string capFile, int allowedSession, out ActiveCapInfo existingInfo)
    {
        Logger.Debug($"Adding or updating CAP info for path: {capFile} and allowed session: {allowedSession}.");
        if (CapList.TryGetValue(capFile, out var info))
        {
            Logger.Debug($"Found CAP path: {capFile} under management. Updating to allow session: {allowedSession}. " +
                       $"Current allowed sessions: {string.Join(",", info.AllowedSessions.Select(x => x.ToString()).ToArray())}.");
            existingInfo = info;
            lock (_lockObject)
            {
                // sometimes there may be an issue acquiring the cap session so we add a temp -1.
                // once the session has been opened by the service we need to check if the -1 exists and update it.
                if (allowedSession != -1 && info.AllowedSessions.Contains(-1))
                {
                    info.AllowedSessions.Remove(-1);
                }

                // Keeps each session ID in the list only once. Example: for sessions {-1, 0}, a
                // call with 3 removes -1 and then adds 3, giving {0, 3}.
                if (!info.AllowedSessions.Contains(allowedSession))
                {
                    info.AllowedSessions.Add(allowedSession);
                }
            }
        }
        else
        {
            existingInfo = null;
            // A new entry starts with the caller's session plus session 0. A call with 0 therefore
            // stores 0 twice, and a call with -1 gives {-1, 0} until a later call with a real
            // session replaces the -1.
            var newInfo = new ActiveCapInfo
            {
                CapFilePath = capFile,
                AllowedSessions = new List<int> { allowedSession, 0 }
            };
            // TryAdd fails when another thread registered the same path, ignoring case, after the
            // lookup above. In that case no event is raised and existingInfo stays null even
            // though an entry exists.
            if (!CapList.TryAdd(capFile, newInfo))
            {
                Logger.Warn("Failed to add information for CAP path: " + capFile + ".");
                return;
            }

            // A path that does not match the regex is only logged; the entry stays registered and
            // the event still fires.
            if (!AdvancedCapReader.CapRegex.Match(capFile).Success)
            {
                Logger.Error("Couldn't find matching CAP directory in path: " + capFile + ".");
            }

            CapAdded?.Invoke();
        }
    }

    public void AddLnkFiles(string capFile, List<Lnk> lnkFilePaths)
    {
        if (!CapList.TryGetValue(capFile, out var info))
        {
            return;
        }

        lock (_lockObject)
        {
            // Stores the caller's list object itself and replaces the old list rather than merging
            // with it.
            info.LnkFiles = lnkFilePaths;
        }
    }

    /// <summary>
    /// Copies every property except CapFilePath onto the registered entry, so the entry and capInfo
    /// then share the same list objects. An unknown path is only logged.
    /// </summary>
    public void SetActiveCapInfo(string capFile, ActiveCapInfo capInfo)
    {
        Logger.Debug("Setting all properties for CAP path: " + capFile + ".");
        if (CapList.TryGetValue(capFile, out var info))
        {
            lock (_lockObject)
            {
                info.AllowedSessions = capInfo.AllowedSessions;
                info.ProfileItems = capInfo.ProfileItems;
                info.FontItems = capInfo.FontItems;
                info.AddedMountPoints = capInfo.AddedMountPoints;
                info.StartupCommands = capInfo.StartupCommands;
                info.PrinterEntries = capInfo.PrinterEntries;
                info.PrinterDriverEntries = capInfo.PrinterDriverEntries;
                info.LnkFiles = capInfo.LnkFiles;
                info.LinksSkipped = capInfo.LinksSkipped;
                info.State = capInfo.State;
                info.ProductRegEntries = capInfo.ProductRegEntries;
                info.IsFaOne = capInfo.IsFaOne;
                info.DynamicPriorityMgmtEnabled = capInfo.DynamicPriorityMgmtEnabled;
            }
        }
        else
        {
            Logger.Warn("No CAP found for path: " + capFile + ". Can't set all properties.");
        }
    }

    public void SetSkipLinks(string capFile, bool skipLinks)
    {
        Logger.Debug($"Setting skip links to {skipLinks} for CAP path: {capFile}.");
        if (CapList.TryGetValue(capFile, out var info))
        {
            lock (_lockObject)
            {
                info.LinksSkipped = skipLinks;
            }
        }
        else
        {
            Logger.Warn("No CAP found for path: " + capFile + ". Can't set skip links.");
        }
    }

    public void AddMountPointsAdded(string capFile, List<Tuple<string, string>> mountPointsAdded)
    {
        if (!CapList.TryGetValue(capFile, out var info))
        {
            return;
        }

        lock (_lockObject)
        {
            info.AddedMountPoints = mountPointsAdded;
        }
    }

    public void AddStartupCommands(string capFile, List<StartupCommandModel> startupCommands)
    {
        if (!CapList.TryGetValue(capFile, out var info))
        {
            return;
        }

        lock (_lockObject)
        {
            // Appends to the stored list, so repeated calls with the same commands build up
            // duplicates.
            info.StartupCommands.AddRange(startupCommands);
        }
    }

    public void AddPrinterEntries(string capFile,
        List<PrinterEntry> printerEntries,
        List<PrinterDriverEntry> driverEntries)
    {
        if (!CapList.TryGetValue(capFile, out var info))
        {
            return;
        }

        lock (_lockObject)
        {
            // Both lists are appended under one lock, so a reader holding the lock sees printers
            // and drivers from the same call.
            info.PrinterEntries.AddRange(printerEntries);
            info.PrinterDriverEntries.AddRange(driverEntries);
        }
    }

    public bool Contains(string capFile)
    {
        return CapList.TryGetValue(capFile, out _);
    }

    public List<ActiveCapInfo> GetAllInfo()
    {
        var allInfo = new List<ActiveCapInfo>();
        lock (_lockObject)
        {
            // The returned list is new, but it holds the same ActiveCapInfo objects as the
            // registry, so later changes to an entry show through it.
            allInfo.AddRange(CapList.Select(i => i.Value));
        }

        return allInfo;
    }

    /// <summary>
    /// Hands back the registered object itself, or null for an unknown path.
    /// </summary>
    public void GetInfo(string capFile, out ActiveCapInfo info)
    {
        if (CapList.TryGetValue(capFile, out var capInfo))
        {
            info = capInfo;
        }
        else
        {
            info = null;
        }
    }

    /// <summary>
    /// Returns false for unknown paths as well as for sessions not in the list.
    /// </summary>
    public bool IsAllowedSession(string capFile, int session)
    {
        if (!CapList.TryGetValue(capFile, out var info))
        {
            return false;
        }

        lock (_lockObject)
        {
            return info.AllowedSessions.Contains(session);
        }
    }

    public void RemoveAllowedSession(string capFile, int session)
    {
        if (!CapList.TryGetValue(capFile, out var info))
        {
            return;
        }

        lock (_lockObject)
        {
            info.AllowedSessions.Remove(session);
        }
    }

    /// <summary>
    /// Returns false when the path was not registered. Callers that already hold the ActiveCapInfo
    /// keep their reference to it.
    /// </summary>
    public bool RemoveInfo(string capFile)
    {
        return CapList.TryRemove(capFile, out _);
    }

    public void SetState(string capFile, string state)
    {
        if (!CapList.TryGetValue(capFile, out var info))
        {
            return;
        }

        lock (_lockObject)
        {
            info.State = state;
        }
    }

    public void SetProfileItems(string capFile, List<VirtualFsEntry> profileItems)
    {
        if (!CapList.TryGetValue(capFile, out var info))
        {
            return;
        }

        lock (_lockObject)
        {
            info.ProfileItems = profileItems;
        }
    }

    public void SetFontItems(string capFile, List<VirtualFsEntry> fontItems)
    {
        if (!CapList.TryGetValue(capFile, out var info))
        {
            return;
        }

        lock (_lockObject)
        {
            info.FontItems = fontItems;
        }
    }
}

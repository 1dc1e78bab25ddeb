using log4net;
using Newtonsoft.Json;

using Polly;

using PInvoke;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using VirtFsService.Model;
using VirtFsService.Util;
using static PInvoke.Win32Api;

namespace VirtFsService.VirtualFs.Usn
{
    /// <summary>
    /// A class that can be used to retrieve the change diff for an NTFS drive.
    /// </summary>
    public class UsnDiffEngine : IUsnDiffEngine
    {
        /// <summary>
        /// The file logger to use when issuing log calls.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private UsnJournal.INtfsUsnJournal _changeJournal;

        /// <summary>
        /// The initial journal state.
        /// </summary>
        private USN_JOURNAL_DATA_V0 _initialJournalState;

        /// <summary>
        /// Creates a new instance of the <see cref="UsnDiffEngine"/> class.
        /// </summary>
        /// <param name="ignoredPaths">A list of paths to ignore USN change events for.</param>
        /// <param name="redirectPath">The path to redirect to.</param>
        /// <param name="driveLetter">The drive letter where changes should be observed.</param>
        public UsnDiffEngine(List<string> ignoredPaths, string redirectPath, string driveLetter)
        {
            DriveLetter = driveLetter;
            RedirectPath = redirectPath;
            _initialJournalState = new USN_JOURNAL_DATA_V0();
            _changeJournal = new UsnJournal.NtfsUsnJournal(driveLetter);

            Logger.Debug($"Creating a 4 GiB USN change journal on: {driveLetter}.");
            // The maximum size is 4 GiB (4294967296 bytes) and the allocation delta is 16 × 32
            // MiB, which is 512 MiB. The result is only logged, so an existing journal or a failed
            // create does not stop construction.
            int opResult = _changeJournal.CreateUsnJournal(4294967296, 33554432 * 16);
            Logger.Debug($"USN Journal creation operation completed. Result: {opResult}.");

            // A failure here leaves the journal state all zero. The first read would then start
            // from USN zero, and the first call to GetChangedEntries compares against that zero
            // journal ID.
            opResult = _changeJournal.GetUsnJournalState(ref _initialJournalState);
            if (opResult != 0)
            {
                Logger.Debug($"USN journal state retrieval failed with error code: 0x{opResult:X}. Creating a new journal.");
            }

            Logger.Debug($"USN journal state initially: {JsonConvert.SerializeObject(_initialJournalState)}");

            // Convert the provided ignore path globs into regex patterns to make searching easier later.
            IgnoredPathPatterns = new List<string>();
            // Each glob becomes a prefix pattern. For example, "C:\Temp\*" is cleaned, escaped,
            // and has its "\*" turned into ".*", then ".*" is appended, so every path under that
            // prefix matches. Patterns are not anchored at the start, so they can also match in
            // the middle of a path.
            foreach (string path in ignoredPaths)
            {
                string escaped = StringUtil.CleanTrailingSpecAndSlash(path);
                escaped = Regex.Escape(escaped);
                escaped = escaped.Replace(@"\*", ".*");
                escaped += ".*";
                IgnoredPathPatterns.Add(escaped);
            }
        }

        /// <summary>
        /// Gets the active drive letter.
        /// </summary>
        public string DriveLetter { get; private set; }

        /// <summary>
        /// Gets the path to redirect to.
        /// </summary>
        public string RedirectPath { get; private set; }

        /// <summary>
        /// Gets the list of ignored path patterns.
        /// </summary>
        public List<string> IgnoredPathPatterns { get; }

        /// <summary>
        /// Gets the entries that have been changed.
        /// </summary>
        /// <returns>The entries that have been changed.</returns>
        /// <exception cref="UsnException">When the journal entries cannot be read.</exception>
        public Dictionary<string, VirtualFsEntry> GetChangedEntries()
        {
            USN_JOURNAL_DATA_V0 currentUsnState = new USN_JOURNAL_DATA_V0();
            _changeJournal.GetUsnJournalState(ref currentUsnState);

            Logger.Debug($"USN journal state currently: {JsonConvert.SerializeObject(currentUsnState)}");

            // Synchronize to the current usn state.
            if (currentUsnState.UsnJournalID != _initialJournalState.UsnJournalID)
            {
                Logger.Info($"Detected USN journal change. Initial state: {JsonConvert.SerializeObject(_initialJournalState)}, " +
                        $"current state: {JsonConvert.SerializeObject(currentUsnState)}");
                _initialJournalState = currentUsnState;
                _initialJournalState.NextUsn = _initialJournalState.FirstUsn;
            }

            List<UsnEntry> usnEntries = new List<UsnEntry>();
            int opResult = 0;
            // There are up to 10 retries, with waits of 1 s, 2 s, and so on up to 10 s, which is
            // 55 s in total. After the last retry the UsnException reaches the caller. The entry
            // list is passed by ref to each attempt, so entries from a failed attempt may still be
            // in it.
            Policy
                .Handle<UsnException>()
                .WaitAndRetry(10, (int retryAttempt) =>
                {
                    return TimeSpan.FromSeconds(retryAttempt);
                }, (Exception exception, TimeSpan timeSpan, int retryCount, Context context) =>
                {
                    Logger.Error($"USN journal read failed. Retry count: {retryCount}, exception: {exception}");
                })
                .Execute(() =>
                {
                    USN_JOURNAL_DATA_V0 nextUsnState = new USN_JOURNAL_DATA_V0();
                    // Only creations, security changes and both sides of a rename are asked for.
                    // Plain content writes and deletions do not show up as changed entries.
                    opResult = _changeJournal.GetUsnJournalEntries(_initialJournalState,
                            UsnReasonCode.USN_REASON_FILE_CREATE
                            | UsnReasonCode.USN_REASON_SECURITY_CHANGE
                            | UsnReasonCode.USN_REASON_RENAME_OLD_NAME
                            | UsnReasonCode.USN_REASON_RENAME_NEW_NAME, ref usnEntries, ref nextUsnState);
                    if (opResult != 0)
                    {
                        throw new UsnException($"Could not get changed USN journal entries. Result: 0x{opResult:X}. Start USN: {_initialJournalState.NextUsn}");
                    }
                });

            // Keys compare without case because NTFS paths are case-insensitive. A path reported
            // by several journal records therefore yields one entry.
            Dictionary<string, VirtualFsEntry> entries = new Dictionary<string, VirtualFsEntry>(StringComparer.OrdinalIgnoreCase);

            foreach (UsnEntry entry in usnEntries)
            {
                string parentPath = null;

                opResult = _changeJournal.GetPathFromFileReference(entry.FileReferenceNumber, ref parentPath);

                // A file reference whose path can't be resolved is skipped, not treated as an
                // error. This is normal for files deleted after the change was logged.
                if (opResult != 0 || parentPath == null)
                {
                    Logger.Debug(
                        $"Couldn't get path for file reference number {entry.FileReferenceNumber}. " +
                        $"Name: {entry.Name}. Result: 0x{opResult:X}. It may not exist any longer.");
                    continue;
                }

                // Sets the drive letter.
                parentPath = RegistryPath.Combine(DriveLetter, parentPath);

                bool ignored = false;

                // For each of the ignored patterns specified.
                foreach (string exp in IgnoredPathPatterns)
                {
                    if (Regex.IsMatch(parentPath, exp, RegexOptions.IgnoreCase))
                    {
                        Logger.Debug($"Ignoring path: {parentPath} based on pattern: {exp}.");
                        ignored = true;
                        break;
                    }
                }

                if (ignored)
                {
                    continue;
                }

                VirtualFsEntry virtualFsEntry = new VirtualFsEntry()
                {
                    Path = parentPath,
                    TargetPath = VirtualFsEntry.GetRedirectPath(RedirectPath, parentPath),
                    Directory = entry.IsFolder,
                    Unreparsed = true,
                    SecurityInfoUpdated = entry.Reason == (int)UsnReasonCode.USN_REASON_SECURITY_CHANGE
                };

                // The first record for a path decides the entry. A later security-change record
                // only sets the flag on it. A record whose reason combines security change with
                // other bits does not equal the single flag, so it is not counted here.
                entries.TryGetValue(parentPath, out VirtualFsEntry existing);
                if (existing == null)
                {
                    entries.Add(parentPath, virtualFsEntry);
                }
                else if (entry.Reason == (int)UsnReasonCode.USN_REASON_SECURITY_CHANGE)
                {
                    Logger.Debug($"Updating entry {parentPath} because of security change.");
                    existing.SecurityInfoUpdated = true;
                }
            }

            Logger.Info($"Found {entries.Count} changed entries before filtering.");

            return entries;
        }
    }
}

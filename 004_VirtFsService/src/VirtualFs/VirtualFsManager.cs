using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ninject.Extensions.Logging;
using VirtFsService.Model;

namespace VirtFsService.VirtualFs
{
    /// <summary>
    /// The file-system entries the service keeps (profile items handed to logged-on users) and the
    /// sessions allowed to see them; the redirects on disk are removed through it.
    /// </summary>
    public class VirtualFsManager : IVirtualFsManager
    {
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<int, int> _allowedSessions = new ConcurrentDictionary<int, int>();

        /// <summary>
        /// Keyed by the entry's path, case-insensitive as Windows paths are.
        /// </summary>
        private readonly ConcurrentDictionary<string, VirtualFsEntry> _entries =
            new ConcurrentDictionary<string, VirtualFsEntry>(StringComparer.OrdinalIgnoreCase);

        public List<string> IgnoredFsPaths { get; set; } = new List<string>();
        public List<string> FsIsolationExcludes { get; set; } = new List<string>();
        public List<string> DifferentialDirectories { get; set; } = new List<string>();
        public List<string> IgnoredDifferentialDirectories { get; set; } = new List<string>();
        public List<string> UserMoveHandlingPaths { get; set; } = new List<string>();

        public VirtualFsManager(ILogger logger)
        {
            _logger = logger;
        }

        internal bool IsAllowedSession(int sessionId) => _allowedSessions.ContainsKey(sessionId);

        public void HandleLogon(int sessionId)
        {
            _allowedSessions.TryAdd(sessionId, sessionId);
            _logger.Debug($"Session: {sessionId} added to the FS allowed session list.");
        }

        /// <summary>
        /// The session leaves the allowed list and every entry's allowed sessions.
        /// </summary>
        public void RemoveAllowedSession(int sessionId)
        {
            _allowedSessions.TryRemove(sessionId, out _);
            foreach (var entry in _entries.Values)
            {
                entry.RemoveAllowedSession(sessionId);
            }
        }

        /// <summary>
        /// Removes the redirect (a reparse point: junction or symbolic link) standing at the user's
        /// profile path; the folder it points at stays, and a plain folder is left alone.
        /// </summary>
        public void DeleteReparseDirectory(string userSid, string profilePath)
        {
            var directory = new DirectoryInfo(profilePath);
            if (!directory.Exists || !directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                _logger.Debug($"No redirect at: {profilePath} for user: {userSid}. Nothing to remove.");
                return;
            }

            directory.Delete();
            _logger.Info($"Removed redirect: {profilePath} for user: {userSid}.");
        }

        public void Stop(bool waitForCompletion)
        {
            _allowedSessions.Clear();
            _logger.Info($"FS manager stopped with: {_entries.Count} entries.");
        }

        /// <summary>
        /// The entries, less those under a path excluded from micro isolation, ordered by path.
        /// </summary>
        public IList<VirtualFsEntry> GetMicroIsolationEntries()
        {
            var excludes = (FsIsolationExcludes ?? new List<string>()).Select(Environment.ExpandEnvironmentVariables).ToList();
            return _entries.Values
                .Where(entry => !excludes.Any(exclude => entry.Path.StartsWith(exclude, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Forgets the entry of the path and deletes its file, and the file it was redirected to.
        /// </summary>
        public void RemoveEntry(VirtualFsEntry entry)
        {
            _entries.TryRemove(entry.Path, out var kept);
            foreach (var path in new[] { entry.Path, kept?.TargetPath })
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                    _logger.Debug($"Deleted file: {path}.");
                }
            }
        }

        /// <summary>
        /// A cap's profile item for one user: the generic user name in its paths becomes the user's.
        /// </summary>
        public void HandleProfileItem(VirtualFsEntry item, string userName)
        {
            item.Path = item.Path.Replace(VirtualFsEntry.GenericUserName, userName, StringComparison.OrdinalIgnoreCase);
            item.TargetPath = item.TargetPath?.Replace(VirtualFsEntry.GenericUserName, userName, StringComparison.OrdinalIgnoreCase);
            item.ProfileItem = true;
            _entries[item.Path] = item;
            _logger.Debug($"Profile item: {item.Path} added for user: {userName}.");
        }
    }
}

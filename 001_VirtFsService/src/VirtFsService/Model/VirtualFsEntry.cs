/*
 * Represents one virtualized file or directory: its source Path with lazily cached short and long
 * forms, the redirected TargetPath, timestamps, sizes, attributes and the set of sessions allowed
 * to see it. Setting Path clears both caches and copies the value into PathKey, so PathKey tracks
 * Path unless it is set afterwards. The static helpers map a source path into a tree under
 * redirectRoot\Volumes\ with colons removed, and map a redirect path back. AllowedSessions is used
 * as a set in which the key -1 means host only. Adding a real session swaps that marker for 0 plus
 * the session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using VirtFsService.Common.Util;
using VirtFsService.Util;
using ZetaLongPaths;

namespace VirtFsService.Model
{
    public class VirtualFsEntry : IComparable<VirtualFsEntry>
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string GenericUserName = "flexappuser";
        private string _path;
        private string _pathKey;
        private string _targetPath;

        public bool JunctionMode { get; set; }

        public bool CopiedToTarget { get; set; }
        public string Path
        {
            get => _path;
            set
            {
                // A null assignment is ignored, so the previous path and both caches stay in
                // place.
                if (value != null)
                {
                    _path = value;
                    // Reset cached paths
                    _longPath = string.Empty;
                    _shortPath = string.Empty;
                    // PathKey is overwritten on every Path change, so a PathKey that must differ
                    // has to be set after Path.
                    _pathKey = _path;
                }
            }
        }

        private string _shortPath;

        [JsonIgnore]
        public string ShortPath 
        {
            get
            {
                if (string.IsNullOrEmpty(Path))
                {
                    return string.Empty;
                }
                
                // An empty result from FsPath.GetShortPath does not count as cached, so it is
                // requested again on the next read.
                if (!string.IsNullOrEmpty(_shortPath))
                {
                    return _shortPath;
                }

                _shortPath = FsPath.GetShortPath(Path);
                return _shortPath;
            }
        }

        private string _longPath;

        [JsonIgnore]
        public string LongPath
        {
            get
            {
                if (string.IsNullOrEmpty(Path))
                {
                    return string.Empty;
                }
                
                if (!string.IsNullOrEmpty(_longPath))
                {
                    return _longPath;
                }

                // This uses the same caching as ShortPath: the Path setter clears it, and an empty
                // result is recomputed on each read.
                _longPath = FsPath.GetLongPath(Path);
                return _longPath;
            }
        }

        public string RuleSourceMask 
        {
            get
            {
                // Directories get a trailing \* wildcard, so C:\App becomes C:\App\*. Files use
                // the path as it is.
                if (!Directory)
                {
                    return Path;
                }

                return Path + "\\*";
            }
        }

        public string RuleSourceMaskShort
        {
            get
            {
                // An empty ShortPath is returned unchanged, so no bare \* mask is produced.
                if (!Directory || string.IsNullOrEmpty(ShortPath))
                {
                    return ShortPath;
                }

                return ShortPath + "\\*";
            }
        }

        public string RuleSourceMaskLong
        {
            get
            {
                // Unlike the short form, an empty LongPath still yields \* for a directory.
                if (!Directory)
                {
                    return LongPath;
                }

                return LongPath + "\\*";
            }
        }

        [JsonIgnore] 
        public List<string> RuleSourceMasks
        {
            get
            {
                // The plain mask always comes first. The short mask is added only when it is
                // non-empty and differs ignoring case, so a path with no distinct short form
                // yields a single mask.
                var masks = new List<string>();

                var mask = RuleSourceMask;
                var maskShort = RuleSourceMaskShort;
               
                masks.Add(mask);

                if (!string.IsNullOrEmpty(maskShort) && !maskShort.Equals(mask, StringComparison.OrdinalIgnoreCase))
                {
                    masks.Add(maskShort);
                }

                return masks;

            }
        }

        public bool Protected { get; set; } = false;
        
        public bool ConflictRoot { get; set; }

        public string SourceCapFile { get; set; }
        
        [JsonIgnore]
        public string PathKey
        {
            get => _pathKey;
            set
            {
                if (value != null)
                {
                    _pathKey = value;
                }
            }
        }

        public string TargetPath
        {
            get => _targetPath;
            set
            {
                // As with Path and PathKey, a null assignment is ignored and the prior value is
                // kept.
                if (value != null)
                {
                    _targetPath = value;
                }
            }
        }

        [JsonIgnore]
        public SafeFileHandle FileHandle { get; set; }

        public bool AltRedirectMode { get; set; }

        public bool Directory { get; set; }

        public bool SubDirectoriesFlushed { get; set; }

        public bool Initializing { get; set; }

        public bool Unreparsed { get; set; }

        public bool ProfileItem { get; set; }
        
        public bool SecurityInfoUpdated { get; set; }

        public string UserSid { get; set; }

        [JsonIgnore] 
        public int OpResult { get; set; } = 0;

        /// <summary>
        /// Starts as {-1:-1}, the host-only marker. Keys and values are always equal, so the
        /// dictionary acts as a concurrent set of session ids.
        /// </summary>
        public ConcurrentDictionary<int, int> AllowedSessions { get; set; } = new(new Dictionary<int, int>() { { -1, -1 } });

        public long FileSizeBytes { get; set; }
        public long AllocationSizeBytes { get; set; }

        public DateTime CreationTime { get; set; }
        public DateTime ModifiedTime { get; set; }
        public DateTime LastAccessTime { get; set; }

        public uint FileAttributes { get; set; }

        public Guid Id { get; set; }

        public ConcurrentBag<VirtualFsEntry> AlternateViews { get; set; }

        /// <summary>
        /// Resolves the long form of sourcePath through FsPath, then removes every colon and any
        /// \??\ prefix, then places the result under redirectRoot\Volumes. Example: root D:\Redir
        /// and source C:\Data\a.txt, with an unchanged long form, give
        /// D:\Redir\Volumes\C\Data\a.txt. Null or empty input gives an empty string.
        /// </summary>
        public static string GetRedirectPath(string redirectRoot, string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                return string.Empty;
            }

            var lfp = sourcePath;
            var zlp = new ZlpFileOrDirectoryInfo(sourcePath);

            // If the long-path lookup throws, a warning is logged and the original sourcePath is
            // used unchanged.
            try
            {
                var path = sourcePath;

                // Adds the Win32 extended-length prefix for the lookup and strips it from the
                // result, so the prefix does not end up in the redirect path.
                if (!path.StartsWith("\\\\?\\"))
                {
                    path = @"\\?\" + path;
                }

                lfp = FsPath.GetLongPath(path);
                
                if (lfp.StartsWith("\\\\?\\"))
                {
                    lfp = lfp.Substring(4);
                }
                Logger.Debug($"Final long path determined to be: {lfp} for path: {sourcePath}.");

            }
            catch (Exception e)
            {
                Logger.Warn($"Exception determining long path for path: {sourcePath}. Error: {e}");
            }
            
            // All colons are removed, not only the one after the drive letter, so a name such as
            // file:stream also loses its colon.
            var redir = lfp.Replace(":", "");

            if (redir.StartsWith(@"\??\"))
            {
                redir = redir.Replace(@"\??\", "");
            }

            redir = @"Volumes\" + redir;
            redir = System.IO.Path.Combine(redirectRoot, redir);

            return redir;
        }

        /// <summary>
        /// Builds the same Volumes layout as GetRedirectPath but without long-path resolution, and
        /// appends \*.* for directories. Example: D:\Redir, C:\App and true give
        /// D:\Redir\Volumes\C\App\*.*. A null sourcePath throws.
        /// </summary>
        public static string GetRuleTargetPath(string redirectRoot, string sourcePath, bool directory)
        {
            var redir = sourcePath.Replace(":", "");

            redir = @"Volumes\" + redir;
            redir = System.IO.Path.Combine(redirectRoot, redir);

            if (directory)
            {
                if (!redir.EndsWith("\\"))
                {
                    redir += "\\";
                }

                redir += "*.*";
            }

            return redir;
        }

        /// <summary>
        /// Reverses the Volumes layout for drive-letter paths. It takes the text after the first
        /// \Volumes\ (9 characters, matched ignoring case) and puts a colon after its first
        /// character, so D:\Redir\Volumes\C\App\x.txt gives C:\App\x.txt. Input without \Volumes\
        /// is returned unchanged. If nothing follows the marker, Insert throws.
        /// </summary>
        public static string GetOriginalPath(string redirectPath)
        {
            var index = redirectPath.IndexOf(@"\Volumes\", StringComparison.CurrentCultureIgnoreCase);

            if (index == -1)
            {
                return redirectPath;
            }

            var orgPath = redirectPath.Substring(index + 9).Insert(1, ":");

            return orgPath;
        }

        /// <summary>
        /// Object initializers such as the one in Clone use this overload, which leaves
        /// AllowedSessions at its {-1} default.
        /// </summary>
        public VirtualFsEntry()
        {
            CreationTime = DateTime.Now;
            LastAccessTime = DateTime.Now;
            ModifiedTime = DateTime.Now;
            FileAttributes = (uint) System.IO.FileAttributes.Normal;
            AlternateViews = new ConcurrentBag<VirtualFsEntry>();
        }

        /// <summary>
        /// With the default -1 this ends in the host-only set. Any other value gives {0, session}.
        /// </summary>
        public VirtualFsEntry(int allowedSession = -1)
        {
            CreationTime = DateTime.Now;
            LastAccessTime = DateTime.Now;
            ModifiedTime = DateTime.Now;
            FileAttributes = (uint) System.IO.FileAttributes.Normal;
            AlternateViews = new ConcurrentBag<VirtualFsEntry>();

            AddAllowedSession(allowedSession);
        }

        /// <summary>
        /// Example: {-1} plus 3 gives {0, 3}, then plus 5 gives {0, 3, 5}, and then -1 resets the
        /// set to {-1}. Session 0 is always added alongside a real session.
        /// </summary>
        public void AddAllowedSession(int session)
        {
            if (session == -1)
            {
                //Make host only session aware
                AllowedSessions.Clear();
                AllowedSessions.TryAdd(-1, -1);
                return;
            }

            AllowedSessions.TryRemove(-1, out _);
            AllowedSessions.TryAdd(0, 0);
            AllowedSessions.TryAdd(session, session);

        }

        /// <summary>
        /// Removing the last session leaves the set empty, because -1 is not restored.
        /// </summary>
        public void RemoveAllowedSession(int session)
        {
            AllowedSessions.TryRemove(session, out _);
        }

        /// <summary>
        /// Orders by Path with an ordinal, case-sensitive comparison, while FileList keys compare
        /// ignoring case. A null other throws.
        /// </summary>
        public int CompareTo(VirtualFsEntry other)
        {
            return string.Compare(_path, other._path, StringComparison.Ordinal);
        }

        /// <summary>
        /// The copy shares FileHandle with the source but gets its own AllowedSessions.
        /// JunctionMode, CopiedToTarget, ConflictRoot, SourceCapFile, SecurityInfoUpdated and
        /// AlternateViews are not copied and take constructor defaults. The short and long path
        /// caches are recomputed on demand.
        /// </summary>
        public VirtualFsEntry Clone()
        {
            return new VirtualFsEntry
            {
                _path = _path,
                _pathKey = _pathKey,
                _targetPath = _targetPath,
                FileHandle = FileHandle,
                Directory = Directory,
                SubDirectoriesFlushed = SubDirectoriesFlushed,
                Initializing = Initializing,
                Unreparsed = Unreparsed,
                ProfileItem = ProfileItem,
                UserSid = UserSid,
                OpResult = OpResult,
                FileSizeBytes = FileSizeBytes,
                AllocationSizeBytes = AllocationSizeBytes,
                CreationTime = CreationTime,
                ModifiedTime = ModifiedTime,
                LastAccessTime = LastAccessTime,
                FileAttributes = FileAttributes,
                Id = Id,
                AltRedirectMode = AltRedirectMode,
                Protected = Protected,
                AllowedSessions = new ConcurrentDictionary<int, int>(AllowedSessions)
            };
        }
    }
}

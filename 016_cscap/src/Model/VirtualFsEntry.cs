/*
 * Describes one file or directory in a virtual file system, its redirect target and which sessions
 * may see it. Path is the primary field: setting it resets PathKey and the cached long and short
 * paths that the RuleSourceMask properties build on. Static helpers map a source path to its copy
 * under a redirect root's Volumes folder and back again. AllowedSessions treats -1 as an exclusive
 * entry, which AddAllowedSession swaps for explicit session ids.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;

namespace cs_cap.Model;

public class VirtualFsEntry : IComparable<VirtualFsEntry>
{
    private string _path;
    private string _pathKey;
    private string _targetPath;
    private string _shortPath;
    private string _longPath;
    public static string GenericUserName = "flexappuser";


    public bool JunctionMode { get; set; }

    // ReSharper disable once InconsistentNaming
    public string Path
    {
        get => _path;
        set
        {
            // Null is ignored. Any other value also overwrites PathKey, so a custom PathKey must
            // be set after Path.
            if (value != null)
            {
                _path = value;
                _longPath = string.Empty;
                _shortPath = string.Empty;
                _pathKey = _path;
            }
        }
    }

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

            // Resolved once through GetFullPath and cached until Path changes.
            _longPath = System.IO.Path.GetFullPath(Path);
            return _longPath;
        }
    }

    [JsonIgnore]
    public string ShortPath
    {
        get
        {
            if (string.IsNullOrEmpty(Path))
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(_shortPath))
            {
                _shortPath = string.Empty;
            }
            
            return _shortPath;
        }
    }

    /// <summary>
    /// Directories get a wildcard suffix, so "C:\Data" gives "C:\Data\*"; for files the result is
    /// Path unchanged.
    /// </summary>
    public string RuleSourceMask
    {
        get
        {
            return Directory ? Path + "\\*" : Path;
        }
    }

    public string RuleSourceMaskShort
    {
        get
        {
            return Directory && !string.IsNullOrEmpty(ShortPath) ? ShortPath + "\\*" : ShortPath;
        }
    }

    public string RuleSourceMaskLong
    {
        get
        {
            return Directory ? LongPath + "\\*" : LongPath;
        }
    }

    /// <summary>
    /// Always starts with RuleSourceMask; the short mask is added only when it is non-empty and
    /// differs ignoring case.
    /// </summary>
    [JsonIgnore]
    public List<string> RuleSourceMasks
    {
        get
        {
            
            List<string> masks = new List<string>();
            var longMask = RuleSourceMask;
            var shortMask = RuleSourceMaskShort;

            masks.Add(longMask);
            if (!string.IsNullOrEmpty(shortMask) && !shortMask.Equals(RuleSourceMask, StringComparison.OrdinalIgnoreCase))
            {
                masks.Add(shortMask);
            }

            return masks;
        }
    }

    public bool Protected { get; set; }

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
   public String UserSid { get; set; }
    [JsonIgnore]
    public int OpResult { get; set; }
    public long FileSizeBytes { get; set; }
    public long AllocationSizeBytes { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime ModifiedTime { get; set; }
    public DateTime LastAccessTime { get; set; }
    public uint FileAttributes{ get; set; }
    public Guid Id { get; set; }
    public ConcurrentBag<VirtualFsEntry> AlternateViews { get; set; }

    /// <summary>
    /// Maps a source path under redirectRoot: with root "D:\Redir", "C:\Data\a.txt" becomes
    /// "D:\Redir\Volumes\C\Data\a.txt". Every colon is removed, and a "\\?\" or "\??\" prefix is
    /// dropped.
    /// </summary>
    public static string GetRedirectPath(string redirectRoot, string sourcePath)
    {
        if (string.IsNullOrEmpty(sourcePath))
        {
            return string.Empty;
        }

        var longPath = sourcePath;
        try
        {
            longPath = System.IO.Path.GetFullPath(sourcePath);
            if (longPath.StartsWith("\\\\?\\"))
            {
                longPath = longPath[4..];
            }
        }
        catch (Exception ex)
        {
            // Only NotSupportedException propagates; after any other GetFullPath failure the path
            // is used as given.
            if (ex is NotSupportedException)
            {
                throw;
            }
        }

        var withoutColon = longPath.Replace(":", "");
        if (withoutColon.StartsWith("\\??\\"))
        {
            withoutColon = withoutColon.Replace("\\??\\", "");
        }
        withoutColon = "Volumes\\" + withoutColon;
        return System.IO.Path.Combine(redirectRoot, withoutColon);
    }

    /// <summary>
    /// Like GetRedirectPath but without normalizing the path: for the directory "C:\Data" under
    /// "D:\Redir" it gives "D:\Redir\Volumes\C\Data\*.*".
    /// </summary>
    public static string GetRuleTargetPath(string redirectRoot, string sourcePath, bool directory)
    {
        var rmTargetPath = sourcePath.Replace(":", "");
        rmTargetPath = "Volumes\\" + rmTargetPath;
        rmTargetPath = System.IO.Path.Combine(redirectRoot, rmTargetPath);

        if (directory)
        {
            if (!rmTargetPath.EndsWith("\\"))
            {
                rmTargetPath += "\\";
            }

            rmTargetPath += "*.*";
        }
        return rmTargetPath;
    }
    
    /// <summary>
    /// Reverses the mapping after the first "\Volumes\", ignoring case:
    /// "D:\Redir\Volumes\C\Data\a.txt" gives "C:\Data\a.txt". Paths without that segment come back
    /// unchanged.
    /// </summary>
    public static string GetOriginalPath(string redirectPath)
    {
        var volumesIndex = redirectPath.IndexOf("\\Volumes\\", StringComparison.CurrentCultureIgnoreCase);
        if (volumesIndex == -1)
        {
            return redirectPath;
        }
        return redirectPath[(volumesIndex + "\\Volumes\\".Length)..].Insert(1, ":");
    }
    
    /// <summary>
    /// Starts with the single entry -1; each key and its value are the same session id.
    /// </summary>
    public ConcurrentDictionary<int, int> AllowedSessions { get; set; } =
        new(new Dictionary<int, int> { { -1, -1 } });

    /// <summary>
    /// A call with no arguments picks this constructor, so AllowedSessions keeps its initial -1
    /// entry.
    /// </summary>
    public VirtualFsEntry()
    {
        CreationTime = DateTime.Now;
        LastAccessTime = DateTime.Now;
        ModifiedTime = DateTime.Now;
        FileAttributes = 128; // normal file
        AlternateViews = new ConcurrentBag<VirtualFsEntry>();
    }

    public VirtualFsEntry(int allowedSession = -1)
    {
        CreationTime = DateTime.Now;
        LastAccessTime = DateTime.Now;
        ModifiedTime = DateTime.Now;
        FileAttributes = 128; // normal file
        AlternateViews = new ConcurrentBag<VirtualFsEntry>();
        AddAllowedSession(allowedSession);
    }

    /// <summary>
    /// Adding -1 replaces all entries with -1 alone. Any other id removes -1 and adds both 0 and
    /// that id, so 3 on the initial set gives {0, 3}.
    /// </summary>
    public void AddAllowedSession(int session)
    {
        if (session == -1)
        {
            AllowedSessions.Clear();
            AllowedSessions.TryAdd(-1, -1);
            return;
        }

        AllowedSessions.TryRemove(-1, out _);
        AllowedSessions.TryAdd(0, 0);
        AllowedSessions.TryAdd(session, session);
    }

    /// <summary>
    /// Can leave the set empty, for example when -1 is removed.
    /// </summary>
    public void RemoveAllowedSession(int session)
    {
        AllowedSessions.TryRemove(session, out _);
    }

    /// <summary>
    /// Compares Path ordinally and case-sensitively; a null other throws.
    /// </summary>
    public int CompareTo(VirtualFsEntry other)
    {
        return String.Compare(_path, other._path, StringComparison.Ordinal);
    }
}

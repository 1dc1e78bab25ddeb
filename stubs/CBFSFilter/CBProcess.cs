// Stand-in for CBFS Filter's CBProcess (a kernel driver's .NET class, served by no registry): the
// process creation and termination events. With no driver here, the processes are read from /proc:
// once the filter is started and a process filter is added, /proc is polled and each new or gone
// process id raises OnProcessCreation or OnProcessTermination. The driver calls (status, install,
// version) answer for this stand-in itself: it is always installed and running.
using System.Collections.Concurrent;

namespace callback.CBFSFilter;

public class CBProcessProcessCreationEventArgs : EventArgs
{
    public CBProcessProcessCreationEventArgs(int processId, string processName, string imageFileName)
    {
        ProcessId = processId;
        ProcessName = processName;
        ImageFileName = imageFileName;
    }

    public int ProcessId { get; }
    public string ProcessName { get; }
    public string ImageFileName { get; }
}

public class CBProcessProcessTerminationEventArgs : EventArgs
{
    public CBProcessProcessTerminationEventArgs(int processId, string processName)
    {
        ProcessId = processId;
        ProcessName = processName;
    }

    public int ProcessId { get; }
    public string ProcessName { get; }
}

public class CBProcess : IDisposable
{
    /// <summary>Module status of a running driver, as GetDriverStatus reports it.</summary>
    public const int ModuleStatusRunning = 4;

    private readonly ConcurrentDictionary<string, string> _config = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> _filteredProcesses = new();
    private CancellationTokenSource? _polling;
    private Dictionary<int, string> _known = new();
    private readonly Dictionary<int, DateTime> _pending = new();

    public event EventHandler<CBProcessProcessCreationEventArgs>? OnProcessCreation;
    public event EventHandler<CBProcessProcessTerminationEventArgs>? OnProcessTermination;

    public string RuntimeLicense { get; set; } = string.Empty;

    /// <summary>True while the filter runs.</summary>
    public bool Active => _polling != null;

    public string ProductName { get; private set; } = string.Empty;

    public int GetDriverStatus(string productName) => ModuleStatusRunning;

    /// <summary>The version of this stand-in, packed as the driver packs it (1.0.0.0).</summary>
    public long GetDriverVersion(string productName) => 1L << 48;

    public bool Install(string cabFileName, string productName, string pathToInstall, int flags, string allowedProcesses) => true;

    public void Initialize(string productName) => ProductName = productName;

    public string Config(string configurationString)
    {
        var parts = configurationString.Split('=', 2);
        if (parts.Length == 2)
        {
            _config[parts[0].Trim()] = parts[1].Trim();
            return string.Empty;
        }
        return _config.TryGetValue(parts[0].Trim(), out var value) ? value : string.Empty;
    }

    /// <summary>Starts the filter; events flow for the processes added by AddFilteredProcessById.</summary>
    public void StartFilter(int timeout, int? flags = null)
    {
        if (_polling != null)
        {
            return;
        }
        _known = ReadProcesses();
        _pending.Clear();
        _polling = new CancellationTokenSource();
        var token = _polling.Token;
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                Poll();
                try
                {
                    await Task.Delay(50, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        });
    }

    /// <summary>-1 stands for every process.</summary>
    public void AddFilteredProcessById(int processId, bool includeChildren)
    {
        lock (_filteredProcesses)
        {
            _filteredProcesses.Add(processId);
        }
    }

    public void StopFilter()
    {
        _polling?.Cancel();
        _polling = null;
    }

    public void Dispose() => StopFilter();

    private bool IsFiltered(int processId)
    {
        lock (_filteredProcesses)
        {
            return _filteredProcesses.Contains(-1) || _filteredProcesses.Contains(processId);
        }
    }

    /// <summary>
    /// A new process is told of once it runs its own program: a forked child runs its parent's
    /// image until it executes one (told of after a second all the same, or when it ends first).
    /// Until a process is filtered nothing is told, and what started meanwhile is told after.
    /// </summary>
    private void Poll()
    {
        lock (_filteredProcesses)
        {
            if (_filteredProcesses.Count == 0)
            {
                return;
            }
        }
        var now = ReadProcesses();
        foreach (var pid in now.Keys.Where(pid => !_known.ContainsKey(pid)))
        {
            _pending[pid] = DateTime.UtcNow;
        }
        foreach (var (pid, firstSeen) in _pending.ToList())
        {
            var alive = now.TryGetValue(pid, out var path);
            if (alive && path == now.GetValueOrDefault(ParentId(pid)) && DateTime.UtcNow - firstSeen < TimeSpan.FromSeconds(1))
            {
                continue;
            }
            _pending.Remove(pid);
            path = alive ? path! : _known[pid];
            if (IsFiltered(pid))
            {
                OnProcessCreation?.Invoke(this, new CBProcessProcessCreationEventArgs(pid, path, path));
            }
        }
        foreach (var (pid, path) in _known)
        {
            if (!now.ContainsKey(pid) && IsFiltered(pid))
            {
                OnProcessTermination?.Invoke(this, new CBProcessProcessTerminationEventArgs(pid, path));
            }
        }
        _known = now;
    }

    private static int ParentId(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>Process id to executable path (the command's name where /proc hides the path).</summary>
    private static Dictionary<int, string> ReadProcesses()
    {
        var processes = new Dictionary<int, string>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid))
            {
                continue;
            }
            string? path = null;
            try
            {
                path = new FileInfo(Path.Combine(dir, "exe")).LinkTarget;
            }
            catch (Exception)
            {
            }
            if (path == null)
            {
                try
                {
                    path = File.ReadAllText(Path.Combine(dir, "comm")).Trim();
                }
                catch (Exception)
                {
                    continue;
                }
            }
            processes[pid] = path;
        }
        return processes;
    }
}

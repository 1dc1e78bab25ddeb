using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using VirtFsService.Api;
using VirtFsService.Configuration;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using Settings = VirtFsService.Properties.Settings;
using Task = System.Threading.Tasks.Task;
using VirtFsService.Common.Util;

namespace VirtFsService.Notification.PriorityManagement;

/// <summary>
/// Raises the focused managed process to focus priority and holds its sibling processes at the
/// adjusted level. Focus changes are queued and applied by one pump thread. Process create and exit
/// events arrive on pool threads.
/// </summary>
public class PriorityManager: IPriorityManager
{
    private readonly ConcurrentDictionary<int, ManagedProcess> _managedProcesses = new();
    private readonly ConcurrentDictionary<int, ActiveCapInfo> _foregroundCaps = new ();
    private readonly ConcurrentDictionary<int, ForegroundMonitorInfo> _sessionMonitors = new();
    private readonly ConcurrentDictionary<int, ManagedProcess> _focusedProcesses = new ();
    private readonly BlockingCollection<Priority.SetFocusedProcessRequest> _focusChanges = new();
    private readonly CpuMonitor _cpuMonitor = new CpuMonitor();
    private readonly Regex _capRegex =
        new Regex(@"\\\d{4}-\d{2}-\d{2}UTC\d{2}-\d{2}-\d{2}-\d+", 
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly ICapManager _capManager;
    private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Static, so every instance shares one per-session lock. It serializes starting the session
    /// monitor for the same session id.
    /// </summary>
    private static readonly SyncManager<int> _syncManager = new SyncManager<int>();
    private IProcessMonitorManager _processMonitorManager;
    /// <summary>
    /// A plain bool, not interlocked. Two CPU events arriving together can both pass the check in
    /// OnCpuUsageMaxHit before either one sets it.
    /// </summary>
    private bool _processingCpuEvent;
    
    public PriorityManager(IProcessMonitorManager processMonitorManager, ICapManager capManager, IConfigurationManager configManager)
    {
        _processMonitorManager = processMonitorManager;
        
        // When this is disabled, no events are wired and _capManager stays null. A later Stop
        // still detaches and completes the queue, and that works because nothing is subscribed.
        if (!configManager.CurrentConfig.EnableDynamicPriorityManagement)
        {
            Logger.Debug("Dynamic priority management is disabled. Exiting initialization.");
            return;
        }
        
        
        _processMonitorManager.ProcessChanged += OnProcessChanged;
        _cpuMonitor.CpuUsageMaxHit += OnCpuUsageMaxHit;
        _capManager = capManager;
            
        try
        {
            Logger.Debug($"Starting priority management CPU monitoring.");
            _cpuMonitor.StartMonitoring();
            Logger.Debug("Starting focus queue processing.");
            // The pump runs for the service lifetime on a pool thread. It returns only after
            // CompleteAdding in Stop.
            Task.Run(FocusPump);

            if (!_processMonitorManager.IsActive)
            {
                Logger.Debug("Starting process monitoring for priority management.");
                _processMonitorManager.Start();
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to start CPU monitoring. Error: {ex}");
        }   
    }
    
    /// <summary>
    /// Blocks the CPU monitor's raising thread for at least the hold time plus one sample interval.
    /// Focus changes that arrive meanwhile see the flag and go straight to the adjusted priority.
    /// </summary>
    private void OnCpuUsageMaxHit(object sender, int e)
    {
        if (_processingCpuEvent)
        {
            Logger.Debug("CPU usage event already being processed. Ignoring.");
            return;
        }
        
        try
        {
            Logger.Debug($"Handling CPU usage over {Settings.Default.DynamicPriorityCpuThreshold}% event. Value observed: {e}%.");
            _processingCpuEvent = true;
            
            // Set all focused processes to the adjusted priority level.
            foreach (var process in _focusedProcesses.Values)
            {
                Logger.Debug($"Setting priority to adjusted level in response to CPU event for process: {process.Id}. Path: {process.FullPath}.");
                process.RaiseToAdjustedPriority();
            }
            
            // Delay for the configured number of seconds to determine if the utilization normalizes after the initial CPU spike from process starting up.
            var holdTimeMilliseconds = Settings.Default.DynamicPriorityUtilizationHoldTimeSeconds * 1000;
            Logger.Debug($"Entering wait loop for CPU usage to drop below {Settings.Default.DynamicPriorityCpuThreshold}%. Waiting for: {holdTimeMilliseconds} milliseconds.");
            // Example: a hold time of 10 seconds gives 10000 ms. The multiplication is int, so a
            // value above about 2.1 million seconds overflows.
            Task.Delay(holdTimeMilliseconds).Wait();
            var waitCompleteTicks = DateTime.UtcNow;
            
            // Ensure a new sample has been taken after the wait time has elapsed.
            Logger.Debug("Waiting for next sample of CPU usage.");
            // A sample taken before the hold ended would reflect the spike. This loop waits for
            // the first sample stamped after the wait. If monitoring has stopped, it never exits.
            while (_cpuMonitor.LastCollectionTimeUtc < waitCompleteTicks)
            {
                Task.Delay(100).Wait();
            }
            
            Logger.Debug("Wait loop completed. Checking CPU usage.");
            
            var stillCpuUtil = _cpuMonitor.CurrentCpuUsage;
            Logger.Debug($"CPU usage after wait: {stillCpuUtil}%. Threshold {Settings.Default.DynamicPriorityCpuThreshold}%.");
            
            // Adjust priority back to the focus level if the CPU utilization has dropped below the threshold.
            if (stillCpuUtil < Settings.Default.DynamicPriorityCpuThreshold)
            {
                Logger.Debug($"CPU usage is below {Settings.Default.DynamicPriorityCpuThreshold}% after {Settings.Default.DynamicPriorityUtilizationHoldTimeSeconds} seconds. " +
                             $"Resetting priority for focused processes.");
                
                foreach (var process in _focusedProcesses.Values)
                {
                    // IsRaised false means a focus change has since reset or lowered this process.
                    // Restoring focus priority to it would wrongly favour a process that is no
                    // longer in front.
                    if (process.IsRaised)
                    {
                        Logger.Debug($"Setting focus level priority after max CPU event for process: {process.Id}. Path: {process.FullPath}.");
                        process.SetFocus();
                    }
                    else
                    {
                        Logger.Debug($"Process {process.Id}. path: {process.FullPath} appears to no longer be in focus, skipping reset to focus level.");
                    }
                }
            }
            else
            {
                Logger.Debug($"CPU is not below {Settings.Default.DynamicPriorityCpuThreshold}% after {holdTimeMilliseconds/1000} seconds. Not resetting priority for focused processes.");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to handle CPU usage event. Error: {ex}");
        }
        finally
        {
            _processingCpuEvent = false;
        }
    }
    
    public void Stop()
    {
        Logger.Debug($"Stopping priority management. Detaching event listeners.");
        _processMonitorManager.ProcessChanged -= OnProcessChanged;
        
        Logger.Debug("Event listeners detached. Stopping CPU monitoring.");
        _cpuMonitor.StopMonitoring();
        
        Logger.Debug("Stopped CPU monitoring. Stopping focus queue processing.");
        _focusChanges.CompleteAdding();
        
        // Blocks until the pump has drained every queued request. The check runs every 100 ms and
        // has no timeout.
        while (!_focusChanges.IsCompleted)
        {
            Task.Delay(100).Wait();
        }
        
        Logger.Debug("Focus change handler shut down.");
    }

    /// <summary>
    /// Receives focus changes - never blocks
    /// </summary>
    /// <param name="request"></param>
    public void FocusChanged(Priority.SetFocusedProcessRequest request)
    {
        // Session 0 holds services and has no interactive desktop.
        if (request.SessionId == 0)
        {
            Logger.Debug($"Focus change event for process {request.ProcessId} - {request.ProcessName} is a from session 0. Ignoring.");
            return;
        }
        
        // Add does not block on an unbounded collection. It throws InvalidOperationException once
        // Stop has called CompleteAdding.
        _focusChanges.Add(request);
    }

    /// <summary>
    /// Focus pump that processes focus changes in a thread-safe manner
    /// </summary>
    private void FocusPump()
    {
        foreach (var request in _focusChanges.GetConsumingEnumerable()) 
        {
            try
            {
                ProcessFocusChange(request); 
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to process focus change event for process: {request.ProcessName} " +
                             $"in session: {request.SessionId}. Error: {ex}.");
            }
        }
    }

    /// <summary>
    /// Only FocusPump calls this, so no two changes are applied at the same time. _foregroundCaps
    /// holds at most one CAP per session, the CAP of the last focused managed process.
    /// </summary>
    private void ProcessFocusChange(Priority.SetFocusedProcessRequest request)
    {
        ManagedProcess? faProcess;
        _managedProcesses.TryGetValue(request.ProcessId, out faProcess);

        ActiveCapInfo? previouslyActiveCapInfo;
        _foregroundCaps.TryGetValue(request.SessionId, out previouslyActiveCapInfo);

        // Handle changing focus from an isolated application to a process that is managed by this instance of the service.
        if (previouslyActiveCapInfo != null)
        {
            Logger.Debug($"Focus change event occurred. Current focused " +
                         $"CAP file for session: {request.SessionId} is {previouslyActiveCapInfo.CapFilePath}.");
            
            // Focus moved within the same CAP. Every managed process in the session is re-ranked,
            // including ones from other CAPs, and the session's foreground CAP is left unchanged.
            if (faProcess != null && faProcess.SourceCap.CapFilePath.Equals(previouslyActiveCapInfo.CapFilePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                // The process is managed by this instance of the service. Set the priority of all other processes
                // from the same set of applications if they are not the focused process.
                var concurrentProcesses = GetProcessSetBySessionId(request.SessionId);
                foreach (var process in concurrentProcesses)
                {
                    // Focus the managed process if the event occurred for that application.
                    if (process.Id.Equals(request.ProcessId))
                    {
                        Logger.Debug($"Setting focused priority for process: {process.Name} in session: {process.SessionId}. CPU threshold hit: {_processingCpuEvent}.");
                        
                        if (!_processingCpuEvent)
                        {
                            process.SetFocus();
                        }
                        else
                        {
                            process.RaiseToAdjustedPriority();
                        }
                        
                        // TryAdd keeps the first entry for an id. A repeat focus on the same
                        // process leaves the map unchanged.
                        _focusedProcesses.TryAdd(process.Id, process);
                        continue;
                    }
                    
                    // Set the priority of all other managed processes if they are not the focused process.
                    Logger.Debug($"Setting priority for process: {process.Name} in session: {process.SessionId} to adjusted priority level.");
                    process.RaiseToAdjustedPriority();
                }
                
                Logger.Debug("Finished managing priority change between processes sourced from the same CAP file: " + previouslyActiveCapInfo.CapFilePath + ".");
                Logger.Debug($"Current focused process count: {_focusedProcesses.Count}.");
                return;
            }
            
            // Reset the settings on managed applications that have previously lost focus.
            foreach (var process in _managedProcesses.Values)
            {
                if (process.SourceCap.CapFilePath.Equals(previouslyActiveCapInfo.CapFilePath,
                        StringComparison.OrdinalIgnoreCase)) 
                {
                    Logger.Debug($"Resetting priority for process " + process.FullPath + ".");
                    process.Reset();
                    _focusedProcesses.TryRemove(process.Id, out _);
                }
            }
            
            // Remove the previously focused process from the list of active CAP files.
            _foregroundCaps.TryRemove(request.SessionId, out _);
        }
        
        // Follow the flow below if the process is a new managed process. Raise the focused process priority
        // and store the new session state.
        if (faProcess == null)
        {
            Logger.Debug($"Process {request.ProcessId} not found under management.");
            return;
        }
            
        Logger.Debug($"Setting priority for process {faProcess.FullPath}. CPU threshold hit: {_processingCpuEvent}.");
            
        if (!_processingCpuEvent)
        {
            faProcess.SetFocus();
        }
        else
        {
            Logger.Debug("Currently processing CPU event. Setting priority to adjusted level for process: " + faProcess.FullPath + ".");
            faProcess.RaiseToAdjustedPriority();
        }

        _focusedProcesses.TryAdd(faProcess.Id, faProcess);

        // Set the priority of other processes started from the same CAP file to the adjusted priority level.
        foreach (var process in _managedProcesses.Values)
        {
            if (process.Id != faProcess.Id && process.SourceCap.CapFilePath.Equals(faProcess.SourceCap.CapFilePath, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug($"Setting priority for related process " + process.FullPath + ".");
                process.RaiseToAdjustedPriority();
            }
        }

        // Capture the active CAP file by session.
        _foregroundCaps.AddOrUpdate(request.SessionId, faProcess.SourceCap, (k, v) => faProcess.SourceCap);
        Logger.Debug($"Current focused process count: {_focusedProcesses.Count}.");
    }

    private List<ManagedProcess> GetProcessSetBySessionId(int sessionId)
    {
        return _managedProcesses.Values
            .Where(p => p.SessionId == sessionId)
            .ToList();
    }

    private void OnProcessChanged(object? sender, ProcessChangedEventArgs e)
    {
        // Offloads the work so the process monitor's event thread is never held by volume and
        // mount lookups.
        Task.Run(() => ProcessChanged(e.ProcessChanges));
    }
    
    private void ProcessChanged(List<ProcessChange> processChanges)
    {
        processChanges.ForEach(p =>
        {
            try
            {
                // Don't account for system level processes.
                if (p.SessionId == 0)
                {
                    Logger.Debug($"Process " + p.ImageFileName + " is a system process. Ignoring.");
                    return;
                }
                
                // Check to see if the process is a process that should be removed from management.
                // Processes should never be created or terminated more than one time with the same process ID.
                // No need for type enforcement here while that is the case.
                if (p.Type != ProcessChangeType.Created)
                {
                    ManagedProcess? process;
                    _managedProcesses.TryGetValue(p.Id, out process);
                    
                    if (process != null)
                    {
                        Logger.Debug($"Removing process " + process.FullPath + " from priority management.");
                        _managedProcesses.TryRemove(p.Id, out _);
                    }
                    
                    return;
                }
                
                // The remainder of the flow is for a newly launched process.
                Logger.Debug($"Got process created event for process {p.Id}. Type: {p.Type}. " +
                             $"Full image path: {p.ImageFileName}.");

                // Continue only if the process has a path that matches the capture pattern.
                if (!IsFlexappProcess(p.FullPath))
                {
                    Logger.Debug($"Process " + p.FullPath + " is not a Flexapp process. Ignoring.");
                    return;
                }
                
                // Without the lock, two processes starting in one session could each launch a
                // watcher.
                lock (_syncManager.Lock(p.SessionId))
                {
                    // Ensure a foreground monitor process is running for the session. These are needed during priority management
                    // create and destroy listeners updated the foreground focus at the session level.
                    EnsureSessionMonitorRunning(p);
                }

                // Stop monitoring if the process is on the ignore list.
                foreach (var ignored in Settings.Default.IgnoredDynamicPriorityProcesses)
                {
                    if (Path.GetFileName(p.ImageFileName).Equals(ignored, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Debug($"New process " + p.ImageFileName + " is in the ignored process list. Ignoring.");
                        return;
                    }
                }

                Logger.Debug($"New process " + p.ImageFileName + " is a Flexapp process.");
                
                // The process is capture eligible. Go fetch the cap file information. 
                string fullPath = VolumeUtil.GetFinalPathName(StringUtil.ReplaceDeviceWithSystemPrefix(p.FullPath));
                Logger.Debug($"Resolved full path for process {p.ImageFileName}. Full path: {fullPath}.");
                ActiveCapInfo? capFileInfo = null;
                
                // Extract the volume information. Need the letter and GUID paths to match three combos between the running process and
                // FlexApp mapped capture files. Mapped single letter, GUID, and GUID with extended prefix (for large file support)
                var volume = VolumeUtil.ExtractVolumeFromPath(fullPath);
                var mountPoints = VolumeUtil.GetMountPoints(volume);
                
                Logger.Debug($"Located mount points for volume {volume}. Mount points: {string.Join(", ", mountPoints)}.");
                
                // Search the cap mappings for a match on the volume and mapped path combinations.
                foreach (var kvp in _capManager.CapList)
                {
                    foreach (var mountPoint in mountPoints)
                    {
                        if (kvp.Value.CapFilePath.StartsWith(mountPoint, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Debug($"Found CAP file {kvp.Value.CapFilePath} for process {p.ImageFileName}.");
                            capFileInfo = kvp.Value;
                            break;
                        }
                    }
                }

                // Exit the flow without monitoring if the CAP file is not found. A mapping should exist before launching the application.
                // This could be expected on day for non-Flexapp applications, but should be extremely rare.
                if (capFileInfo == null)
                {
                    Logger.Error("No CAP file found for process " + p.ImageFileName + ". Ignoring.");
                    return;
                }
                
                // Ignore if the CAP file is not enabled for priority management.
                if (!capFileInfo.DynamicPriorityMgmtEnabled)
                {
                    Logger.Debug("CAP file " + capFileInfo.CapFilePath + " does not have dynamic priority management enabled. Ignoring.");
                    return;
                }
                
                Logger.Debug("Putting process " + p.ImageFileName + " under priority management.");
                
                // Add the process to the list of managed processes.
                if (!_managedProcesses.TryAdd(p.Id, new ManagedProcess(p.Id, p.SessionId, p.Name, p.FullPath, capFileInfo)))
                {
                    Logger.Error("Failed to add process " + p.FullPath + " to priority management.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to process change for process {p.Id}. Error: {ex}");
            }
        });
    }
    
    /// <summary>
    /// Returns true when a monitor runs, or when the last attempt was under 5 seconds ago. The
    /// return value is not used by the shown caller.
    /// </summary>
    private bool EnsureSessionMonitorRunning(ProcessChange p)
    {
        // Locate the session monitor if it has previously been run.
        _sessionMonitors.TryGetValue(p.SessionId, out var sessionMonitorInfo);
        
        if (sessionMonitorInfo == null)
        {
            sessionMonitorInfo = new ForegroundMonitorInfo
            {
                Process = null,
                LaunchTime = DateTime.MinValue,
                LastAttemptTime = DateTime.MinValue
            };
        }
        
        // The process exists and is already running. Return true. Exit the flow.
        if (sessionMonitorInfo.Process != null)
        {
            return true;
        }
        
        // The monitor was not found and an attempt was made.
        // Fail early if the last time an attempt as made was less than 5 seconds ago.
        // This will prevent several failed attempts due to launch delays.
        if (sessionMonitorInfo.LastAttemptTime >= DateTime.UtcNow.AddSeconds(-5))
        {
            return true;
        }
        
        Logger.Debug($"No foreground monitor found for session {p.SessionId}. Launching one.");
        
        // A foreground monitor is not currently running, launch one.
        var sessionMonitor = ProcessUtil.LocateWatcherProcess(p.SessionId);
        
        if (sessionMonitor != null)
        {
            Logger.Debug($"Found existing foreground monitor process for session {p.SessionId}. Process Id: {sessionMonitor.Id}.");
            sessionMonitorInfo.Process = sessionMonitor;
            sessionMonitorInfo.LaunchTime = DateTime.UtcNow;
            sessionMonitorInfo.LastAttemptTime = DateTime.UtcNow;
            // Exited is raised only when EnableRaisingEvents is true. The exit handler then
            // removes the entry, so the next process start relaunches the watcher.
            sessionMonitor.EnableRaisingEvents = true;
            sessionMonitor.Exited += SessionMonitor_Exited;
            Logger.Info("Adding existing session monitor process to collection.");
            _sessionMonitors.AddOrUpdate(p.SessionId, sessionMonitorInfo, (k, v) => sessionMonitorInfo);
            return true;
        }
        
        if (!RunForegroundMonitor(p.SessionId))
        {
            Logger.Info($"Failed to launch foreground monitor for session {p.SessionId}.");
            _sessionMonitors.AddOrUpdate(p.SessionId, new ForegroundMonitorInfo
            {
                Process = null,
                LaunchTime = DateTime.MinValue,
                LastAttemptTime = DateTime.UtcNow
            }, (k, v) => { v.LastAttemptTime = DateTime.UtcNow; return v; });
            return false;
        }
        
        // Launch reports only that the command started. The watcher is looked up again to get a
        // Process object for exit tracking.
        sessionMonitor = ProcessUtil.LocateWatcherProcess(p.SessionId);

        if (sessionMonitor == null)
        {
            Logger.Info($"Failed to locate foreground monitor process for session {p.SessionId} after launch. Adding information for retry.");
            _sessionMonitors.AddOrUpdate(p.SessionId, new ForegroundMonitorInfo
            {
                Process = null,
                LaunchTime = DateTime.MinValue,
                LastAttemptTime = DateTime.UtcNow
            }, (k, v) => { v.LastAttemptTime = DateTime.UtcNow; return v; });
            return false;
        }
        
        Logger.Debug($"Adding session monitor process to collection.");
        
        _sessionMonitors.AddOrUpdate(p.SessionId, new ForegroundMonitorInfo
        {
            Process = sessionMonitor,
            LaunchTime = DateTime.UtcNow,
            LastAttemptTime = DateTime.UtcNow
        }, (k, v) => { 
            v.Process = sessionMonitor; 
            v.LaunchTime = DateTime.UtcNow;
            v.LastAttemptTime = DateTime.UtcNow;
            return v; 
        });
        
        sessionMonitor.EnableRaisingEvents = true;
        sessionMonitor.Exited += SessionMonitor_Exited;
        return true;
    }

    private void SessionMonitor_Exited(object? sender, EventArgs e)
    {
        if (sender is Process process)
        {
            Logger.Debug($"Session monitor process exited. Session: {process.SessionId}.");

            // Removal lets EnsureSessionMonitorRunning launch a new watcher the next time a
            // process starts.
            if (!_sessionMonitors.TryRemove(process.SessionId, out _))
            {
                Logger.Error("Failed to remove session monitor process from collection.");
            }
        }
    }
    
    private bool IsFlexappProcess(string fullPath)
    {
        // A cheap substring filter that skips the regex for most paths. Every pattern match
        // contains "UTC".
        if (!fullPath.Contains("UTC"))
        {
            return false;
        }
        
        // Handle mounted capture files and "real" CAP paths
        return _capRegex.IsMatch(fullPath);
    }
    
    /// <summary>
    /// Needs explorer in the target session, so it returns false before anyone logs on. The watcher
    /// exe is expected next to this service's executable.
    /// </summary>
    public static bool RunForegroundMonitor(int sessionId)
    {
        try
        {
            if (!ProcessUtil.LocateExplorerProcess(sessionId))
            {
                Logger.Debug($"No explorer process found for session: {sessionId}. Not launching foreground monitor.");
                return false;
            }

            Logger.Debug($"Running foreground window monitor in session: {sessionId}");
          
            string processWatcherCmd = "\"" + Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) +
                                       "\\brisatec_process_watcher64.exe\" /fgmode";
            
            if (Logger.IsDebugEnabled)
            {
                // The watcher's debug output follows the service's own log level.
                processWatcherCmd += " /debug";
            }

            return EmbeddedResourceMgr.Launch(processWatcherCmd, sessionId);
           
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to run foreground monitor for session: {sessionId}. Error: {ex}");
            return false;
        }
    }
}

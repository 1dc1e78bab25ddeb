/*
 * Watches process creation and termination through the CBProcess driver component and republishes
 * each one as a ProcessChanged event carrying a one-item list. Start checks the driver status,
 * installing or starting the driver as needed, attaches the two handlers and initializes the
 * component. It then launches a background loop that waits until the CAP manager holds at least
 * one entry before starting the filter for all processes. IsStarted is shared by Start, Stop and
 * that loop, so Stop also ends a loop that is still waiting. Handlers publish on pool tasks, so
 * subscribers run off the driver callback and events may arrive out of order.
 */
using callback.CBFSFilter;
using log4net;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using VirtFsService.Api;
using VirtFsService.Util;
using VirtFsService.Common.Util;
using VirtFsService.Common.Util.Native;
using VirtFsService.Util.Native;

namespace VirtFsService.Notification
{
    class CallbackProcessMonitorManager : IProcessMonitorManager
    {
        private static readonly ILog Logger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Timeout in milliseconds (20 seconds) passed to StartFilter.
        /// </summary>
        private const int DriverOpTimeout = 20000;

        /// <summary>
        /// Status values compared with GetDriverStatus in CheckDriverStatus; any other value
        /// matches no case and nothing is done.
        /// </summary>
        private const int DriverNotInstalled = 0;
        private const int DriverStopped = 1;
        private const int DriverRunning = 4;

        /// <summary>
        /// Raised once per created or terminated process, from a thread-pool task, with a list
        /// holding exactly one change.
        /// </summary>
        public event EventHandler<ProcessChangedEventArgs> ProcessChanged;

        private readonly CBProcess _callback;

        private readonly ICapManager _capManager;

        /// <summary>
        /// Reads the component's own flag, which can differ from IsStarted: IsStarted turns true
        /// right after Initialize, while the filter only starts later in WaitForCap.
        /// </summary>
        public bool IsActive
        {
            get { return _callback.Active; }
        }
        
        /// <summary>
        /// Set by Start after initialization and cleared by Stop; WaitForCap keeps polling only
        /// while this is true.
        /// </summary>
        public bool IsStarted { get; private set; }

        public CallbackProcessMonitorManager(ICapManager capManager)
        {
            _callback =
                new CBProcess
                {
                    RuntimeLicense =
                        "<CBFS_RUNTIME_LICENSE>"
                };
            _capManager = capManager;
        }

        /// <summary>
        /// Pausing is not supported here; callers always get NotSupportedException, and
        /// ResumeProcess behaves the same.
        /// </summary>
        public bool PauseProcess(int processId)
        {
            throw new NotSupportedException();
        }

        public void ResumeProcess(int processId, bool pausedProcess)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Exceptions are logged, not rethrown, so a failed start is visible to callers only
        /// through IsStarted and IsActive staying false.
        /// </summary>
        public void Start()
        {
            try
            {
                if (_callback.Active)
                {
                    Logger.Debug("CBFS Process driver is already active.");
                    return;
                }

                if (IsStarted)
                {
                    Logger.Debug("CBFS Process driver is already started.");
                    return;
                }

                _callback.RuntimeLicense =
                    "<CBFS_RUNTIME_LICENSE>";
                Logger.Debug("Checking if CBFS Process driver is installed...");
                CheckDriverStatus();
                var driverVersion = _callback.GetDriverVersion(DriverUtility.ProcProductName);
                DriverUtility.LogDriverVersion(Logger, driverVersion, "CBFS Process driver version:");
                // Removing before adding keeps each handler attached exactly once when Start runs
                // again after Stop.
                _callback.OnProcessCreation -= OnProcessCreation;
                _callback.OnProcessTermination -= OnProcessTermination;
                _callback.OnProcessCreation += OnProcessCreation;
                _callback.OnProcessTermination += OnProcessTermination;
                Logger.Debug("Checking and updating the driver configuration...");
                DriverUtility.CheckAndUpdateProcessDriver();
                Logger.Debug("Starting CBFS Process driver...");
                _callback.Initialize(DriverUtility.ProcProductName);
                DriverUtility.SetCbfsLogging(_callback, false);
                // Must be set before the wait task starts, because WaitForCap exits at once if
                // this is false.
                IsStarted = true;
                // Runs on a pool thread so Start returns without waiting for CAP files.
                Task.Run((() => WaitForCap()));
                Logger.Debug("CBFS Process driver started.");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error during CBFS Process driver initialization. Error: {ex}");
            }
        }

        /// <summary>
        /// Polls once a second until the CAP list is non-empty, then starts the filter and adds all
        /// processes. If Stop clears IsStarted first, it returns without starting the filter.
        /// Errors thrown here are not caught by Start, because this runs in its own task.
        /// </summary>
        private void WaitForCap()
        {
            Logger.Debug("Waiting for CAP files before engaging filter driver.");

            while (IsStarted)
            {
                if (_capManager.CapList.IsEmpty)
                {
                    Task.Delay(1000).Wait();
                }
                else
                {
                    Logger.Debug("CAP files found. Starting filter driver.");
                    _callback.StartFilter(DriverOpTimeout, 3);
                    _callback.AddFilteredProcessById(-1, false);    //-1 for pid refers to all processes
                    break;
                }
            }

            Logger.Debug("CAP file wait routine completed.");
        }

        /// <summary>
        /// Looks up the session of the ending process and publishes a Destroyed change. FullPath is
        /// the driver's process name and Name is its file-name part; ImageFileName is left unset.
        /// </summary>
        private void OnProcessTermination(object sender, CBProcessProcessTerminationEventArgs e)
        {
            uint sessionId;
            NativeMethods.ProcessIdToSessionId((uint)e.ProcessId, out sessionId);

            Logger.Debug($"Process {e.ProcessName} terminated. in session: {sessionId}.");

            Task.Run((() =>
            {
                var path = e.ProcessName;
                var name = Path.GetFileName(path);

                var change = new ProcessChange
                {
                    FullPath = e.ProcessName,
                    Id = e.ProcessId,
                    Type = ProcessChangeType.Destroyed,
                    SessionId = (int)sessionId,
                    Name = name
                };

                ProcessChanged?.Invoke(this, new ProcessChangedEventArgs(new System.Collections.Generic.List<ProcessChange> { change }));
            }));
        }
        /// <summary>
        /// Mirrors the termination handler, but ImageFileName and Name come from the driver's image
        /// file name after FsPath.GetCleanedDriverPath. FullPath still carries the process name.
        /// </summary>
        private void OnProcessCreation(object sender, CBProcessProcessCreationEventArgs e)
        {
            uint sessionId;
            NativeMethods.ProcessIdToSessionId((uint)e.ProcessId, out sessionId);

            Logger.Debug($"Process {e.ProcessName} created. in session: {sessionId}.");

            Task.Run((() =>
            {
                var path = FsPath.GetCleanedDriverPath(e.ImageFileName);
                var name = Path.GetFileName(path);
                ProcessChanged?.Invoke(this, new ProcessChangedEventArgs(new System.Collections.Generic.List<ProcessChange> { new ProcessChange
                                                                                                                             {
                                                                                                                                 FullPath = e.ProcessName,
                                                                                                                                 Id = e.ProcessId,
                                                                                                                                 Type = ProcessChangeType.Created,
                                                                                                                                 ImageFileName = path,
                                                                                                                                 SessionId = (int)sessionId,
                                                                                                                                 Name = name
                                                                                                                             }}));
            }));
        }

        /// <summary>
        /// Chooses the action from the driver status: 0 installs from DriverUtility's driver path,
        /// 1 asks DriverUtility to start the driver, and 4 only logs.
        /// </summary>
        private void CheckDriverStatus()
        {
            var status = _callback.GetDriverStatus(DriverUtility.ProcProductName);

            switch (status)
            {
                case DriverNotInstalled:
                    Logger.Debug("CBFS Process driver is not installed. Installing...");
                    var driverPath = DriverUtility.GetProcessDriverPath();

                    // An install failure is logged with the last Win32 error text. Start still
                    // goes on to GetDriverVersion and Initialize afterwards.
                    if (!_callback.Install(driverPath, DriverUtility.ProcProductName,
                        string.Empty, 0, string.Empty))
                    {
                        Logger.Error("Failed to install CBFS Process driver. Error: " +
                                new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    }

                    Logger.Debug("CBFS Process driver is installed.");
                    break;
                case DriverStopped:
                    Logger.Debug("Driver is installed, but in stopped state. Attempting to start it.");
                    DriverUtility.StartProcessDriver();
                    break;
                case DriverRunning:
                    Logger.Debug("Driver is installed and running.");
                    break;
            }
        }

        /// <summary>
        /// Stops filtering, then clears IsStarted, which also ends a pending WaitForCap loop. If
        /// StopFilter throws, IsStarted stays true and the error is only logged.
        /// </summary>
        public void Stop()
        {
            try
            {
                _callback.StopFilter();
                IsStarted = false;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to stop CBFS Process driver. Error: {ex}");
            }
        }
    }
}

/*
 * Reports process starts and exits by talking to a device driver through DeviceIoControl and
 * raising ProcessChanged with batches of ProcessChange records. Start first sends an activate
 * request, then Listen creates a stop event and a named activity event, registers the activity
 * event's name with the driver to get a client index, and starts a dedicated monitor thread. The
 * monitor thread waits on both events, and each activity wake-up queues a thread-pool worker. That
 * worker reads up to five process records for the client index, resolves session ids through a
 * shared cache and raises the event. Stop sets the stop event, waits on the object each worker
 * increments and sets, then removes the client index from the driver. PauseProcess and
 * ResumeProcess attach and detach the Win32 debugger API to hold a process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using VirtFsService.Common;

namespace VirtFsService.Notification
{
    /// <summary>
    /// Implements IProcessMonitorManager; the handles, client index and session cache held here are
    /// shared between the caller's thread, one monitor thread and any number of thread-pool
    /// workers.
    /// </summary>
    internal class ProcessMonitorManager : IProcessMonitorManager
    {
        #region Private Data Members
        private readonly Ninject.Extensions.Logging.ILogger _logManager;
        private readonly IServiceManager _serviceManager;
        /// <summary>
        /// Index the driver writes back for the add-client request in Listen; every later
        /// GET_PROCINFO request and the REM_CLIENT request in StopListening send it back as a
        /// 4-byte input, so it must stay unchanged while listening.
        /// </summary>
        private uint _clientIndex;
        /// <summary>
        /// Dedicated wait thread created by Listen; it is a foreground thread, so it keeps the
        /// process alive until the stop event or a failed wait ends its loop.
        /// </summary>
        private Thread _monitorThread;
        /// <summary>
        /// Manual-reset, unnamed event; once StopListening sets it, it stays set, so the monitor
        /// thread's wait returns index 0 and the loop ends.
        /// </summary>
        private nint _stopMonitoringEvent = IntPtr.Zero;
        /// <summary>
        /// Auto-reset event created under a Global name in Listen; its kernel-namespace name is
        /// registered with the driver, and each wake-up on it makes the monitor thread queue one
        /// worker.
        /// </summary>
        private nint _activityEvent = IntPtr.Zero;
        /// <summary>
        /// Maps process id to session id between a start record and the matching exit record;
        /// workers on different pool threads use it at the same time, hence its locking.
        /// </summary>
        private readonly ProcessSessionCache _processSessionCache = new ProcessSessionCache();
        /// <summary>
        /// Each worker increments this on entry and sets it in its finally; StopListening waits on
        /// it before closing the stop event.
        /// </summary>
        private readonly IncrementResetEvent _resetEvent = new IncrementResetEvent(false);
        /// <summary>
        /// True only after both StartStop(true) and Listen succeed; Stop uses it to decide whether
        /// there is a client to remove.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Win32 device path, opened afresh by every call that talks to the driver.
        /// </summary>
        private const string DriverFile = @"\\.\ProcObsrv";
        /// <summary>
        /// Length in characters of each fixed name array in ProcessCallbackInfo; the marshaller
        /// reads and writes exactly this many elements.
        /// </summary>
        private const int MAX_PROC = 260;
        /// <summary>
        /// Number of ProcessCallbackInfo records in one ClientInfo, so one GET_PROCINFO reply
        /// carries at most five process changes.
        /// </summary>
        private const int MAX_INFO_LENGTH = 5;
        // win32 device types
        private const uint FILE_DEVICE_UNKNOWN = 0x00000022;
        private const uint IOCTL_UNKNOWN_BASE = 0x00000022;
        /// <summary>
        /// Buffered transfer type, placed in the low two bits of each control code.
        /// </summary>
        private const uint METHOD_BUFFERED = 0;
        /// <summary>
        /// Read and write access are OR'd into bits 14-15 of each control code, so the device
        /// handle needs both, which GetDriverHandle requests through GenericRead | GenericWrite.
        /// </summary>
        private const uint FILE_READ_ACCESS = 0x0001;
        private const uint FILE_WRITE_ACCESS = 0x0002;
        #endregion
        #region Constructors

        public ProcessMonitorManager(Ninject.Extensions.Logging.ILogger logManager, IServiceManager serviceManager)
        {
            _logManager = logManager;
            _serviceManager = serviceManager;
        }
        #endregion

        #region IProcessMonitorManager
        /// <summary>
        /// Raised on a thread-pool thread once per GET_PROCINFO reply with the batch decoded from
        /// it; handlers for different batches can run concurrently.
        /// </summary>
        public event EventHandler<ProcessChangedEventArgs> ProcessChanged;

        /// <summary>
        /// Starts the process monitoring manager.
        /// This must be called before events are raised.
        /// </summary>
        public void Start()
        {
            try
            {
                _logManager.Debug($"ProcessMonitorManager.Start");
                // Sends the activate request before any client is registered; if it throws, Listen
                // never runs and _started stays false.
                StartStop(true);
                
                Listen();

                // Set last, so a failure in either step leaves IsActive false and makes a later
                // Stop skip StopListening.
                _started = true;
            }
            catch (Exception ex)
            {
                _logManager.Debug($"ProcessMonitorManager.Start exception");
                _logManager.Error("Error in starting process monitor manager.", ex);
                throw;
            }
        }

        /// <summary>
        /// Stops the process monitoring manager.
        /// This should always be called before exit.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Only a started monitor has a registered client index and a running monitor
                // thread to stop.
                if (_started)
                {
                    _logManager.Debug($"ProcessMonitorManager.Stop");
                    StopListening();
                }
                else
                {
                    _logManager.Debug($"ProcessMonitorManager.Stop Skipping, not started");
                }

                // Reached only when StopListening did not throw; a failed stop leaves _started
                // true, so calling Stop again retries it.
                _started = false;
            }
            catch (Exception ex)
            {
                _logManager.Debug($"ProcessMonitorManager.Stop exception");
                _logManager.Error("Error in stopping process monitor manager.", ex);
                throw;
            }
        }

        /// <summary>
        /// Attaches the calling process as a debugger to the target process; used by PauseProcess.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool DebugActiveProcess(int dwProcessId);

        /// <summary>
        /// Ends that debugger attachment; used by ResumeProcess.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool DebugActiveProcessStop(int dwProcessId);

        /// <summary>
        /// Ansi CreateFile over the private enums below; it returns the raw handle value, which
        /// every caller closes with CloseHandle in its finally.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr CreateFile([MarshalAs(UnmanagedType.LPStr)] string filename, [MarshalAs(UnmanagedType.U4)] FileAccess access, [MarshalAs(UnmanagedType.U4)] FileShare share, IntPtr securityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition, [MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// bManualReset chooses manual-reset (stop and overlapped events) or auto-reset (activity
        /// event); a null name makes an unnamed event.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll")]
        private static extern bool SetEvent(IntPtr hEvent);

        /// <summary>
        /// Returns the index of the signalled handle, WAIT_FAILED (0xFFFFFFFF) on error, or another
        /// status code; MonitorThreadDoWork passes uint.MaxValue, the INFINITE timeout.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint WaitForMultipleObjects(uint nCount, [In] IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Managed mirror of the Win32 OVERLAPPED layout with the offset union flattened to two
        /// ints; ActivityThreadDoWork copies it into unmanaged memory before use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class Overlapped
        {
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public IntPtr hEvent;
        }

        /// <summary>
        /// Takes raw buffers rather than structs so callers control allocation; the last argument
        /// is IntPtr.Zero for the activate, add and remove requests and an unmanaged OVERLAPPED
        /// copy for GET_PROCINFO.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DeviceIoControl(IntPtr hDevice, uint IoControlCode, IntPtr InBuffer, int nInBufferSize, IntPtr OutBuffer, int nOutBufferSize, ref uint pBytesReturned, [In] IntPtr Overlapped);

        /// <summary>
        /// With bWait true, blocks until the request tied to the given OVERLAPPED completes, then
        /// reports its transferred byte count.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult(
            IntPtr handle,
            [In] IntPtr overlapped,
            ref uint lpNumberOfBytesTransferred,
            bool bWait);

        /// <summary>
        /// Worked value: CTL_CODE(0x22, 0x800, 0, 3) = 0x220000 | 0xC000 | 0x2000 | 0 = 0x22E000;
        /// the next three codes differ only by function 0x801-0x803, each adding 4, giving
        /// 0x22E004, 0x22E008 and 0x22E00C.
        /// </summary>
        private static readonly uint IOCTL_PROCOBSRV_ACTIVATE_MONITORING = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
        private static readonly uint IOCTL_PROCOBSRV_GET_PROCINFO = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x801, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
        private static readonly uint IOCTL_PROCOBSRV_ADD_CLIENT = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x802, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
        private static readonly uint IOCTL_PROCOBSRV_REM_CLIENT = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x803, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);

        /// <summary>
        /// Input to the activate request; a bool field marshals by default as a 4-byte Win32 BOOL,
        /// so this buffer is four bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ActivateInfo
        {
            public bool bActivate;
        }

        /// <summary>
        /// One process record inside ClientInfo: ulong ids and lengths of 8 bytes each, then two
        /// fixed arrays of MAX_PROC UTF-16 characters and a 4-byte BOOL, so field order and sizes
        /// decide how the reply bytes are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ProcessCallbackInfo
        {
            /// <summary>
            /// A zero here or in hProcessId marks the end of the valid records in
            /// ActivityThreadDoWork.
            /// </summary>
            public ulong hParentId;
            public ulong hProcessId;
            public ulong ProcessNameLength;
            public ulong ParentNameLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PROC)]
            public char[] ProcessName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PROC)]
            public char[] ParentName;
            /// <summary>
            /// True for a start record, false for an exit record; it picks both the session lookup
            /// path and the ProcessChangeType.
            /// </summary>
            public bool bCreate;
        }

        /// <summary>
        /// Shared shape of the add-client input and the GET_PROCINFO output: Listen fills only
        /// EventName, and workers read back only ProcInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ClientInfo
        {
            public uint index;
            /// <summary>
            /// Holds at most 128 characters; Listen cuts longer names at 128 and leaves unused
            /// slots as null characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] EventName;
            /// <summary>
            /// Exactly MAX_INFO_LENGTH records; a record with a zero id ends the decode loop before
            /// the last slot.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_INFO_LENGTH)]
            public ProcessCallbackInfo[] ProcInfo;
        }

        /// <summary>
        /// Looks up the session id for a process id; used for every start record and as the
        /// fallback for exit records missing from the cache.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);


        /// <summary>
        /// Win32 access-mask bits for CreateFile; GetDriverHandle uses only GenericRead and
        /// GenericWrite, and the combined values follow the Win32 definitions, for example
        /// FILE_ALL_ACCESS = 0xF0000 | 0x100000 | 0x1FF = 0x1F01FF.
        /// </summary>
        [Flags]
        private enum FileAccess : uint
        {
            //
            // Standart Section
            //

            AccessSystemSecurity = 0x1000000,   // AccessSystemAcl access type
            MaximumAllowed = 0x2000000,     // MaximumAllowed access type

            Delete = 0x10000,
            ReadControl = 0x20000,
            WriteDAC = 0x40000,
            WriteOwner = 0x80000,
            Synchronize = 0x100000,

            StandardRightsRequired = 0xF0000,
            /// <summary>
            /// The three StandardRights* aliases all equal ReadControl, matching the Win32 headers.
            /// </summary>
            StandardRightsRead = ReadControl,
            StandardRightsWrite = ReadControl,
            StandardRightsExecute = ReadControl,
            StandardRightsAll = 0x1F0000,
            SpecificRightsAll = 0xFFFF,

            //
            // File specific access rights
            //

            FILE_READ_DATA = 0x0001,        // file & pipe
            FILE_LIST_DIRECTORY = 0x0001,       // directory

            FILE_WRITE_DATA = 0x0002,       // file & pipe
            FILE_ADD_FILE = 0x0002,         // directory

            FILE_APPEND_DATA = 0x0004,      // file
            FILE_ADD_SUBDIRECTORY = 0x0004,     // directory
            FILE_CREATE_PIPE_INSTANCE = 0x0004, // named pipe

            FILE_READ_EA = 0x0008,          // file & directory

            FILE_WRITE_EA = 0x0010,         // file & directory

            FILE_EXECUTE = 0x0020,          // file
            FILE_TRAVERSE = 0x0020,         // directory

            FILE_DELETE_CHILD = 0x0040,     // directory

            FILE_READ_ATTRIBUTES = 0x0080,      // all

            FILE_WRITE_ATTRIBUTES = 0x0100,     // all

            //
            // Generic Section
            //

            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,

            SPECIFIC_RIGHTS_ALL = 0x00FFFF,
            FILE_ALL_ACCESS =
            StandardRightsRequired |
            Synchronize |
            0x1FF,

            /// <summary>
            /// Worked value: 0x20000 | 0x1 | 0x80 | 0x8 | 0x100000 = 0x120089.
            /// </summary>
            FILE_GENERIC_READ =
            StandardRightsRead |
            FILE_READ_DATA |
            FILE_READ_ATTRIBUTES |
            FILE_READ_EA |
            Synchronize,

            FILE_GENERIC_WRITE =
            StandardRightsWrite |
            FILE_WRITE_DATA |
            FILE_WRITE_ATTRIBUTES |
            FILE_WRITE_EA |
            FILE_APPEND_DATA |
            Synchronize,

            FILE_GENERIC_EXECUTE =
            StandardRightsExecute |
            FILE_READ_ATTRIBUTES |
            FILE_EXECUTE |
            Synchronize
        }

        /// <summary>
        /// GetDriverHandle asks for Read | Write sharing, since Start, each worker and Stop open
        /// separate handles to the device that may be open at the same time.
        /// </summary>
        [Flags]
        private enum FileShare : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004
        }

        /// <summary>
        /// Creation dispositions; only OpenExisting is used, so CreateFile fails when the device
        /// does not exist rather than creating anything.
        /// </summary>
        private enum FileMode : uint
        {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5
        }

        /// <summary>
        /// Flags and attributes; GetDriverHandle passes only Overlapped (FILE_FLAG_OVERLAPPED),
        /// which lets the GET_PROCINFO request return ERROR_IO_PENDING and complete through its
        /// OVERLAPPED event.
        /// </summary>
        [Flags]
        private enum FileAttributes : uint
        {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }

        /// <summary>
        /// Packs a Windows I/O control code: device type in bits 16-31, required access in bits
        /// 14-15, function number in bits 2-13 and transfer method in bits 0-1.
        /// </summary>
        private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            return (((DeviceType) << 16) | ((Access) << 14) | ((Function) << 2) | (Method));
        }


        /// <summary>
        /// Pauses the process with the specified PID.
        /// </summary>
        /// <param name="processId">Process id (PID) of the process to pause.</param>
        /// <returns>True if the process was paused, false otherwise.</returns>
        public bool PauseProcess(int processId)
        {
            try
            {
                // The result of DebugActiveProcess is returned, so a failed attach reports false.
                // Attaching as a debugger suspends the target until DebugActiveProcessStop.
                return DebugActiveProcess(processId);
            }
            catch
            {
                // Interop exceptions, such as a missing entry point, also report false instead of
                // propagating.
                return false;
            }
        }

        /// <summary>
        /// Resumes the process. If pausedProcess is false, this method will have no effect.
        /// </summary>
        /// <param name="processId">Process id (PID) of the process.</param>
        /// <param name="pausedProcess">Indicates whether the process was previously paused.</param>
        public void ResumeProcess(int processId, bool pausedProcess)
        {
            // Without a prior successful pause there is no debugger attachment to end, so nothing
            // is called.
            if (pausedProcess)
            {
                try
                {
                    // The detach result is ignored and any interop exception is swallowed, so
                    // resuming never throws.
                    DebugActiveProcessStop(processId);
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Gets whether the monitor is active enabled.  If disabled no events are raised.
        /// </summary>
        public bool IsActive
        {
            get
            {
                // Mirrors _started, so it becomes true only after Start fully succeeds and false
                // only after a successful Stop.
                return _started;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Asserts the necessary service and driver are in a running state. If not, an exception is thrown.
        /// </summary>
        private void AssertRequiredServiceAndDriverState()
        {
            if (_serviceManager.ServiceIsInstalled("lwluserapp"))
            {
                if (_serviceManager.GetServiceStatus("lwluserapp") != ServiceState.Running)
                {
                    _logManager.Debug("ProcessMonitorManager service not running!:lwluserapp");
                    throw new Exception("lwluserapp service is not running");
                }
            }
            else
            {
                _logManager.Debug("ProcessMonitorManager service not installed!:lwluserapp");
                throw new Exception("lwluserapp service is not installed");
            }

            if (_serviceManager.ServiceIsInstalled("brisatec_proc_info"))
            {
                if (_serviceManager.GetServiceStatus("brisatec_proc_info") != ServiceState.Running)
                {
                    _logManager.Debug("ProcessMonitorManager driver not running!:brisatec_proc_info");
                    throw new Exception("brisatec_proc_info driver is not running");
                }
            }
            else
            {
                _logManager.Debug("ProcessMonitorManager driver not installed!:brisatec_proc_info");
                throw new Exception("brisatec_proc_info driver is not installed");
            }
        }

        /// <summary>
        /// Raises the process changed event.
        /// </summary>
        private void RaiseProcessChangedEvent(ProcessChangedEventArgs e)
        {
            // Runs on the worker's pool thread; an exception from a handler is caught and logged
            // by ActivityThreadDoWork's catch, not passed back to the driver loop.
            ProcessChanged?.Invoke(this, e);
        }
        #endregion


        #region StartStop
        /// <summary>
        /// Opens its own handle, sends one activate request whose four-byte ActivateInfo carries
        /// start as bActivate, and releases the handle and buffer in finally whether or not the
        /// request succeeds.
        /// </summary>
        private void StartStop(bool start)
        {
            nint driverHandle = IntPtr.Zero;
            nint inputBuffer = IntPtr.Zero;

            try
            {
                _logManager.Debug($"ProcessMonitorManager.StartStop start: {start}");
                _logManager.Debug($"ProcessMonitorManager.StartStop GetDriveHandle");

                // Open driver
                driverHandle = GetDriverHandle();
                if (driverHandle == IntPtr.Zero)
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to get driver handle." + " Error: " + lastError.Message);
                }

                _logManager.Debug($"ProcessMonitorManager.StartStop DeviceIoControl");
                ActivateInfo activateInfo = new ActivateInfo() { bActivate = start };
                // The struct is copied into unmanaged memory because DeviceIoControl takes a raw
                // pointer; the size passed to the call equals this allocation.
                inputBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ActivateInfo)));
                Marshal.StructureToPtr(activateInfo, inputBuffer, true); 

                uint bytesReturned = 0;
                // No output is expected, so the output buffer is null with size zero.
                if (!DeviceIoControl(driverHandle, IOCTL_PROCOBSRV_ACTIVATE_MONITORING, inputBuffer, Marshal.SizeOf(typeof(ActivateInfo)), IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero))
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to activate/deactivate monitoring." + " Error: " + lastError.Message);
                }

                _logManager.Debug($"ProcessMonitorManager.StartStop end");
            }
            catch (Exception ex)
            {
                _logManager.Debug($"ProcessMonitorManager.StartStop exception");
                _logManager.Error("Error starting or stopping process monitoring.", ex);
                throw;
            }
            finally
            {
                // The handle is closed after the single request; no device handle is kept between
                // calls.
                if (driverHandle != IntPtr.Zero) CloseHandle(driverHandle);
                if (inputBuffer != IntPtr.Zero) Marshal.FreeHGlobal(inputBuffer);
            }
        }
        #endregion


        #region Listen
        /// <summary>
        /// Sets up the listener in a fixed order: stop event, activity event, driver handle,
        /// add-client request, then the monitor thread, so the thread starts only after both event
        /// fields and the client index are set.
        /// </summary>
        private void Listen()
        {
            nint driverHandle = IntPtr.Zero;
            nint inputBuffer = IntPtr.Zero;
            nint outputBuffer = IntPtr.Zero;

            try
            {
                _logManager.Debug($"ProcessMonitorManager.Listen CreateEvent stopMonitoringEvent");
                // A stop event left from an earlier Listen is closed before a new one replaces it.
                if (_stopMonitoringEvent != IntPtr.Zero)
                {
                    CloseHandle(_stopMonitoringEvent);
                    _stopMonitoringEvent = IntPtr.Zero;
                }

                // Event to stop monitoring
                _stopMonitoringEvent = CreateEvent(IntPtr.Zero, true, false, null);
                if (_stopMonitoringEvent == IntPtr.Zero)
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Unable to create stop monitoring event." + " Error: " + lastError.Message);
                }

                _logManager.Debug($"ProcessMonitorManager.Listen CreateEvent activityEvent");

                // Event to wait on for activity
                string activityEventName = @"Global\" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff");
                // Auto-reset: each signal wakes the monitor thread's wait once and the event
                // clears itself.
                _activityEvent = CreateEvent(IntPtr.Zero, false, false, activityEventName);
                if (_activityEvent == IntPtr.Zero)
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to create activity event." + " Error: " + lastError.Message);
                }

                _logManager.Debug($"ProcessMonitorManager.Listen GetDriveHandle");

                // Open driver
                driverHandle = GetDriverHandle();
                if (driverHandle == IntPtr.Zero)
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to get driver handle." + " Error: " + lastError.Message);
                }

                _logManager.Debug($"ProcessMonitorManager.Listen DeviceIoControl");

                // User-mode Global\ names live under \BaseNamedObjects in the kernel object
                // namespace, so Global\X becomes \BaseNamedObjects\X, the same event's kernel-side
                // path.
                string kernEventName = @"\BaseNamedObjects\" + activityEventName;
                _logManager.Debug($"ProcessMonitorManager.Listen kernEventName: {kernEventName}");

                ClientInfo clientInfo = new ClientInfo();
                // Zero-filled 128-character buffer; a shorter name stays null-terminated, a longer
                // one is cut at 128 characters without a terminator.
                clientInfo.EventName = new char[128];
                var userEventNameCharArray = kernEventName.ToCharArray();
                Array.Copy(userEventNameCharArray, clientInfo.EventName, Math.Min(userEventNameCharArray.Length, 128));

                inputBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ClientInfo)));
                Marshal.StructureToPtr(clientInfo, inputBuffer, true);

                // Receives the 4-byte client index written back by the add-client request.
                outputBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
                uint bytesReturned = 0;

                // Reset before the request so a failed add leaves no stale index from an earlier
                // Listen.
                _clientIndex = 0;
                if (!DeviceIoControl(driverHandle, IOCTL_PROCOBSRV_ADD_CLIENT, inputBuffer, Marshal.SizeOf(typeof(ClientInfo)), outputBuffer, Marshal.SizeOf(typeof(uint)), ref bytesReturned, IntPtr.Zero))
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to add client." + " Error: " + lastError.Message);
                }

                // Read as a signed int and cast back, which keeps the raw 32 bits unchanged.
                _clientIndex = (uint)Marshal.ReadInt32(outputBuffer);
                _logManager.Debug($"ProcessMonitorManager.Listen _clientIndex: {_clientIndex}");

                // Start a thread that waits forever on both event objects, the stop message is sent to terminate the event consumer thread.
                _monitorThread = new Thread(MonitorThreadDoWork);
                _monitorThread.Priority = ThreadPriority.Highest;
                _monitorThread.Start();
            }
            catch (Exception ex)
            {
                _logManager.Debug($"ProcessMonitorManager.Listen exception");
                _logManager.Error("Error listening for processes.", ex);
                throw;
            }
            finally
            {
                // The handle is closed right after registration; later requests name the client by
                // _clientIndex on fresh handles, not by this handle.
                if (driverHandle != IntPtr.Zero) CloseHandle(driverHandle);
                if (inputBuffer != IntPtr.Zero) Marshal.FreeHGlobal(inputBuffer);
                if (outputBuffer != IntPtr.Zero) Marshal.FreeHGlobal(outputBuffer);
            }
        }

        /// <summary>
        /// Loops until the stop event fires or the wait fails, turning each activity signal into
        /// one thread-pool work item so decoding never blocks the wait.
        /// </summary>
        private void MonitorThreadDoWork()
        {
            _logManager.Debug($"ProcessMonitorManager.MonitorThreadOnDoWork Started");

            // The handles are copied once at thread start; their order fixes the wait results: 0
            // for stop, 1 for activity.
            nint[] eventObjects = new nint[2];
            eventObjects[0] = _stopMonitoringEvent;
            eventObjects[1] = _activityEvent;

            while (true)
            {
                try
                {
                    const uint waitFailed = 0xFFFFFFFF;
                    const uint stopMonitoringEvent = 0x00000000;
                    const uint activityEvent = 0x00000001;

                    // With bWaitAll false the wait returns on the first signalled handle; when
                    // both are set, the lowest index, the stop event, is reported.
                    uint waitResult = WaitForMultipleObjects(2, eventObjects, false, uint.MaxValue);

                    // A failed wait ends the loop the same way the stop signal does.
                    if (waitResult == waitFailed)
                    {
                        _logManager.Debug($"ProcessMonitorManager.MonitorThreadOnDoWork WAIT_FAILED.  Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                        break;
                    }
                    else if (waitResult == stopMonitoringEvent)
                    {
                        _logManager.Debug($"ProcessMonitorManager.MonitorThreadOnDoWork Stop monitoring message received.");
                        break;
                    }
                    else if (waitResult == activityEvent)
                    {
                        // Each wake-up queues its own worker, so several GET_PROCINFO requests can
                        // be outstanding at once.
                        if (!ThreadPool.QueueUserWorkItem(x => ActivityThreadDoWork()))
                        {
                            _logManager.Error("Failed to queue activity thread. Process activity may be missed.");
                        }
                    }
                    else
                    {
                        // Any other result, such as an abandoned or timeout code, is logged and
                        // the loop waits again.
                        _logManager.Debug($"ProcessMonitorManager.MonitorThreadOnDoWork unknown waitResult: {waitResult}");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and the loop continues, so only WAIT_FAILED or the
                    // stop event end the thread.
                    _logManager.Debug($"ProcessMonitorManager.MonitorThreadOnDoWork exception");
                    _logManager.Error("Error on thread do work.", ex);
                }
            }

            _logManager.Debug($"ProcessMonitorManager.MonitorThreadOnDoWork Stopped");
        }
        #endregion


        /// <summary>
        /// Runs on a pool thread per activity signal: opens an overlapped handle, asks the driver
        /// for this client's records, waits for the reply, decodes up to MAX_INFO_LENGTH records
        /// into ProcessChange items and raises ProcessChanged once; errors are logged, never
        /// rethrown.
        /// </summary>
        private void ActivityThreadDoWork()
        {
            nint driverHandle = IntPtr.Zero;
            nint inputBuffer = IntPtr.Zero;
            nint outputBuffer = IntPtr.Zero;
            nint overlappedBuffer = IntPtr.Zero;
            nint eventBuffer = IntPtr.Zero;

            // Incremented before the try so the Set in finally always balances it, even when
            // opening the driver fails.
            _resetEvent.Increment();

            try
            {
                driverHandle = GetDriverHandle();
                if (driverHandle == IntPtr.Zero)
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to get driver handle." + " Error: " + lastError.Message);
                }

                Overlapped overlapped = new Overlapped();
                // Manual-reset, unsignalled event for the OVERLAPPED structure, used to signal
                // completion of the request.
                eventBuffer = CreateEvent(IntPtr.Zero, true, false, null);
                overlapped.hEvent = eventBuffer;
                if (overlapped.hEvent == IntPtr.Zero)
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Unable to create stop overlapped event." + " Error: " + lastError.Message);
                }

                // The request input is the 4-byte client index only.
                inputBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
                Marshal.WriteInt32(inputBuffer, (int)_clientIndex);

                ClientInfo clientInfo = new ClientInfo();
                // The output buffer is sized for a whole ClientInfo, the layout later read back
                // with PtrToStructure.
                outputBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ClientInfo)));
                Marshal.StructureToPtr(clientInfo, outputBuffer, true);

                // The OVERLAPPED must stay at a fixed address until the I/O completes, so it is
                // copied into unmanaged memory instead of passing the movable managed object.
                overlappedBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Overlapped)));
                Marshal.StructureToPtr(overlapped, overlappedBuffer, true);

                uint bytesReturned = 0;
                // ERROR_IO_PENDING means the request was accepted and will finish later; any other
                // failure code ends the worker with an exception.
                const int ERROR_IO_PENDING = 997;
                // Worked case: a false return with last error 997 makes the condition false and
                // execution moves on to GetOverlappedResult; a false return with any other error
                // throws.
                if (!DeviceIoControl(driverHandle, IOCTL_PROCOBSRV_GET_PROCINFO, inputBuffer, Marshal.SizeOf(typeof(uint)), outputBuffer, Marshal.SizeOf(typeof(ClientInfo)), ref bytesReturned, overlappedBuffer) && Marshal.GetLastWin32Error() != ERROR_IO_PENDING)
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to submit information request." + " Error: " + lastError.Message);
                }

                uint bytesOverlapped = 0;
                // Also covers a request that completed at once, since GetOverlappedResult then
                // returns without waiting.
                if (!GetOverlappedResult(driverHandle, overlappedBuffer, ref bytesOverlapped, true))
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to get overlapped result output." + " Error: " + lastError.Message);
                }

                int i = 0;
                // Reads the reply back into managed structures only after the I/O has finished.
                clientInfo = (ClientInfo)Marshal.PtrToStructure(outputBuffer, typeof(ClientInfo));

                var processCallbackInfo = clientInfo.ProcInfo[i];
                List<ProcessChange> changedProcesses = new List<ProcessChange>();
                // Worked example: if slots 0 and 1 hold records and slot 2 has zero ids, two
                // changes are built; with all five slots filled, i reaches 5 and the loop ends; if
                // slot 0 is empty, the event is still raised with an empty list.
                while (processCallbackInfo.hParentId != 0 && processCallbackInfo.hProcessId != 0 && i < MAX_INFO_LENGTH)
                {
                    int processId = (int)processCallbackInfo.hProcessId;

                    uint processSessionId;
                    // On a start record the session id is looked up live and cached for the later
                    // exit record.
                    if (processCallbackInfo.bCreate)
                    {
                        ProcessIdToSessionId((uint)processId, out processSessionId);
                        _processSessionCache.Add(processId, (int)processSessionId);
                    }
                    else
                    {
                        // For an exit record, the value cached from the start record is preferred
                        // over a live lookup of a process that is ending.
                        int? processSessionIdCache = _processSessionCache.Get(processId);
                        if (processSessionIdCache != null)
                        {
                            processSessionId = (uint)processSessionIdCache.Value;
                        }
                        else
                        {
                            ProcessIdToSessionId((uint)processId, out processSessionId);
                            _logManager.Debug($"unable to find session id, was not in cache, attempting to retrieve from closed process.  session id = {processSessionId}");
                        }

                        // Removed on every exit record so the cache holds only processes seen
                        // starting and not yet seen ending; Remove ignores unknown ids.
                        _processSessionCache.Remove(processId);
                    }

                    // Find the first instance of a null and drop it (character array might be full)
                    var nullIndex = Array.IndexOf(processCallbackInfo.ProcessName, '\0', 0);
                    string processName =
                        (nullIndex > 0 && nullIndex < processCallbackInfo.ProcessName.Length) ?
                            new string(processCallbackInfo.ProcessName, 0, nullIndex) :
                            new string(processCallbackInfo.ProcessName);

                    // Worked example: \Device\HarddiskVolume2\Windows\notepad.exe gives
                    // notepad.exe as Name, while FullPath keeps the full string.
                    string shortProcessName = ToProcessShortName(processName);
                    ProcessChangeType processChangeType = (processCallbackInfo.bCreate ? ProcessChangeType.Started : ProcessChangeType.Ended);

                    changedProcesses.Add(new ProcessChange { Id = processId, SessionId = (int)processSessionId, Name = shortProcessName, FullPath = processName, Type = processChangeType });
                    i += 1;
                    // Guards the array access, since ProcInfo has only MAX_INFO_LENGTH slots; past
                    // the end a default record with zero ids ends the loop.
                    processCallbackInfo = i < MAX_INFO_LENGTH ? clientInfo.ProcInfo[i] : default(ProcessCallbackInfo);
                }

                // Raised once per reply with every record decoded from it.
                RaiseProcessChangedEvent(new ProcessChangedEventArgs(changedProcesses));
            }
            catch (Exception ex)
            {
                _logManager.Debug($"ProcessMonitorManager.Listen exception");
                _logManager.Error("Error listening for process change events.", ex);
            }
            finally
            {
                // Set before the handles and buffers are released, matching the Increment at
                // entry.
                _resetEvent.Set();

                if (driverHandle != IntPtr.Zero) CloseHandle(driverHandle);
                if (inputBuffer != IntPtr.Zero) Marshal.FreeHGlobal(inputBuffer);
                if (outputBuffer != IntPtr.Zero) Marshal.FreeHGlobal(outputBuffer);
                if (overlappedBuffer != IntPtr.Zero) Marshal.FreeHGlobal(overlappedBuffer);
                if (eventBuffer != IntPtr.Zero) CloseHandle(eventBuffer);
            }
        }

        /// <summary>
        /// Thread-safe map from process id to session id; every operation locks the instance, which
        /// is private to this class so no outside code takes the same lock.
        /// </summary>
        private class ProcessSessionCache
        {
            private readonly Dictionary<int, int> _data = new Dictionary<int, int>();

            /// <summary>
            /// Replaces any existing entry, so a reused process id maps to the newer session.
            /// </summary>
            public void Add(int processId, int sessionId)
            {
                lock (this)
                {
                    if (_data.ContainsKey(processId))
                    {
                        _data.Remove(processId);
                    }

                    _data.Add(processId, sessionId);
                }
            }

            public void Remove(int processId)
            {
                lock (this)
                {
                    if (_data.ContainsKey(processId))
                    {
                        _data.Remove(processId);
                    }
                }
            }

            /// <summary>
            /// Returns null for an unknown id, which ActivityThreadDoWork treats as the cue for a
            /// live lookup.
            /// </summary>
            public int? Get(int processId)
            {
                lock (this)
                {
                    return _data.ContainsKey(processId) ? _data[processId] : default(int?);
                }
            }
        }

        /// <summary>
        /// Splits on backslashes, dropping empty parts, and returns the last part with null
        /// characters trimmed from both ends; a name without backslashes is returned whole.
        /// </summary>
        private static string ToProcessShortName(string processName)
        {
            var processNameParts = processName.Split(@"\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            return processNameParts[processNameParts.Length - 1].Trim(new char());
        }

        #region StopListening
        /// <summary>
        /// Stops the event consumer thread and removes this client from the driver.
        /// </summary>
        private void StopListening()
        {
            // Order matters here: the stop event is set and the worker object awaited before the
            // handle is closed, and only then is the client removed using the index from Listen.
            nint driverHandle = IntPtr.Zero;
            nint inputBuffer = IntPtr.Zero;

            try
            {
                // Stop event consumer thread
                if (_stopMonitoringEvent != IntPtr.Zero)
                {
                    _logManager.Debug($"ProcessMonitorManager.StopListening Stopping the process notification thread.");
                    // Wakes the monitor thread through index 0 of its wait so it leaves the loop.
                    SetEvent(_stopMonitoringEvent);
                    // Waits, with a limit of 10000, on the object every worker increments on entry
                    // and sets on exit, before the stop handle is closed and the client removed.
                    _resetEvent.WaitAll(10000);
                    CloseHandle(_stopMonitoringEvent);
                    _stopMonitoringEvent = IntPtr.Zero;
                }

                // Open driver
                _logManager.Debug($"ProcessMonitorManager.StopListening GetDriveHandle");
                driverHandle = GetDriverHandle();
                if (driverHandle == IntPtr.Zero)
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to get driver handle." + " Error: " + lastError.Message);
                }

                // Remove client
                _logManager.Debug($"ProcessMonitorManager.StopListening DeviceIoControl");
                inputBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
                // Same 4-byte client index format as the GET_PROCINFO input.
                Marshal.WriteInt32(inputBuffer, (int)_clientIndex);
                _logManager.Debug($"ProcessMonitorManager.StopListening _clientIndex: {_clientIndex}");

                uint bytesReturned = 0;
                // No output is expected from the remove request, so the output buffer is null with
                // size zero.
                if (!DeviceIoControl(driverHandle, IOCTL_PROCOBSRV_REM_CLIENT, inputBuffer, Marshal.SizeOf(typeof(uint)), IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero))
                {
                    Win32Exception lastError = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Failed to remote client." + " Error: " + lastError.Message);
                }
            }
            catch (Exception ex)
            {
                _logManager.Debug($"ProcessMonitorManager.StopListening exception");
                _logManager.Error("Error in stopping listening.", ex);
                throw;
            }
            finally
            {
                if (driverHandle != IntPtr.Zero) CloseHandle(driverHandle);
                if (inputBuffer != IntPtr.Zero) Marshal.FreeHGlobal(inputBuffer);
            }
        }
        #endregion


        #region Helper Methods
        /// <summary>
        /// Opens a new handle to the device on each call with generic read and write access,
        /// read/write sharing, open-existing disposition and the overlapped flag; callers own the
        /// handle and close it in their finally blocks.
        /// </summary>
        private nint GetDriverHandle()
        {
            return CreateFile(DriverFile, FileAccess.GenericRead | FileAccess.GenericWrite, FileShare.Read | FileShare.Write, IntPtr.Zero, FileMode.OpenExisting, FileAttributes.Overlapped, IntPtr.Zero);
        }
        #endregion
    }
}

/*
 * Watches process starts and exits reported by a kernel driver opened as a device, and turns them
 * into ProcessChanged events. Start makes sure a service is running, retrying once a second. It
 * then sends an activate request, and Listen registers a named event with the driver and starts a
 * monitor thread. Each time that event is signaled, the monitor thread starts a worker that
 * fetches up to five process records through an overlapped request, resolves their session ids
 * through a shared cache and raises the event. Stop signals the stop event, waits up to ten
 * seconds for workers counted by _resetEvent, and unregisters the client whose index Listen
 * stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace ReLauncher
{
	internal class ProcessMonitorManager : IProcessMonitorManager
	{
		private readonly LogWriter _logManager = LogWriter.Instance;

		/// <summary>
		/// Every operation opens its own handle to this device through GetDriverHandle and closes
		/// it before returning.
		/// </summary>
		const string DriverFile = @"\\.\ProcObsrv";
		/// <summary>
		/// Length in UTF-16 chars of each name buffer in ProcessCallbackInfo, which is part of the
		/// byte layout the driver reads and writes.
		/// </summary>
		const int MAX_PROC = 260;
		/// <summary>
		/// Number of ProcessCallbackInfo records in one GET_PROCINFO reply; the reading loop stops
		/// at this count or at the first record with a zero id.
		/// </summary>
		const int MAX_INFO_LENGTH = 5;

		const uint FILE_DEVICE_UNKNOWN = 0x00000022;
		const uint IOCTL_UNKNOWN_BASE = FILE_DEVICE_UNKNOWN;
		const uint METHOD_BUFFERED = 0;
		const uint FILE_READ_ACCESS = (0x0001);
		const uint FILE_WRITE_ACCESS = (0x0002);

		/// <summary>
		/// CTL_CODE packs the parts into one code, e.g. (0x22 &lt;&lt; 16) | (3 &lt;&lt; 14) |
		/// (0x800 &lt;&lt; 2) | 0 = 0x22E000; the next three codes follow at 0x22E004, 0x22E008 and
		/// 0x22E00C.
		/// </summary>
		private static readonly uint IOCTL_PROCOBSRV_ACTIVATE_MONITORING = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
		private static readonly uint IOCTL_PROCOBSRV_GET_PROCINFO = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x801, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
		private static readonly uint IOCTL_PROCOBSRV_ADD_CLIENT = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x802, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
		private static readonly uint IOCTL_PROCOBSRV_REM_CLIENT = CTL_CODE(FILE_DEVICE_UNKNOWN, 0x803, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);

		/// <summary>
		/// Manual-reset stop signal created by Listen and set then closed by StopListening; zero
		/// means no listener is running.
		/// </summary>
		private IntPtr _stopMonitoringEvent = IntPtr.Zero;
		/// <summary>
		/// Auto-reset event whose kernel name is handed to the driver in ADD_CLIENT; several
		/// signals made before the monitor thread waits again collapse into one wake.
		/// </summary>
		private IntPtr _activityEvent = IntPtr.Zero;
		/// <summary>
		/// Keeps the session id seen at process creation, so an exit can still be mapped after the
		/// process is gone; worker threads use it concurrently.
		/// </summary>
		private readonly ProcessSessionCache _processSessionCache = new ProcessSessionCache();
		/// <summary>
		/// Index returned by ADD_CLIENT; every later GET_PROCINFO and REM_CLIENT sends it back as a
		/// 4-byte input buffer.
		/// </summary>
		private uint _clientIndex;
		private Thread _monitorThread;
		private bool _started;
		/// <summary>
		/// Each worker calls Increment on entry and Set in its finally, and StopListening calls
		/// WaitAll on it before closing the stop event.
		/// </summary>
		private readonly IncrementResetEvent _resetEvent = new IncrementResetEvent(false);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
		static extern bool DebugActiveProcess(int dwProcessId);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
		static extern bool DebugActiveProcessStop(int dwProcessId);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
		static extern IntPtr CreateFile(
			[MarshalAs(UnmanagedType.LPStr)] string filename,
			[MarshalAs(UnmanagedType.U4)] FileAccess access,
			[MarshalAs(UnmanagedType.U4)] FileShare share,
			IntPtr securityAttributes,
			[MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
			[MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes,
			IntPtr templateFile);

		[DllImport("kernel32.dll")]
		private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

		[DllImport("kernel32.dll")]
		private static extern bool SetEvent(IntPtr hEvent);

		/// <summary>
		/// Returns the index of the signaled handle, or uint.MaxValue (WAIT_FAILED); passing
		/// uint.MaxValue as the timeout means INFINITE.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool CloseHandle(IntPtr handle);

		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		private static extern bool DeviceIoControl(
			IntPtr hDevice,
			uint IoControlCode,
			IntPtr InBuffer,
			int nInBufferSize,
			IntPtr OutBuffer,
			int nOutBufferSize,
			ref uint pBytesReturned,
			[In] IntPtr Overlapped
		);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetOverlappedResult(IntPtr hFile, [In] IntPtr Overlapped, ref uint lpNumberOfBytesTransferred, bool bWait);

		/// <summary>
		/// ClientInfo serves as ADD_CLIENT input, where only EventName is filled, and as
		/// GET_PROCINFO output, where the driver fills ProcInfo.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct ClientInfo
		{
			public uint index;

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]

			public char[] EventName;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_INFO_LENGTH)]
			public ProcessCallbackInfo[] ProcInfo;
		}

		/// <summary>
		/// The bool marshals as a 4-byte Win32 BOOL, so the activate request carries a 4-byte input
		/// buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct ActivateInfo
		{
			public bool bActivate;
		}
		/// <summary>
		/// Raised on worker threads, and several workers can raise it at the same time, so handlers
		/// must not assume the caller's thread.
		/// </summary>
		public event EventHandler<ProcessChangedEventArgs> ProcessChanged;

		public void Start()
		{
			try
			{
				_logManager.WriteDebug("ProcessMonitorManager.Start");

				var exceptionOccurred = false;

				// Up to 60 attempts one second apart; the first success clears the flag and leaves
				// the loop.
				for (var idx = 0; idx < 60; idx++)
				{
					try
					{
						//Make sure required service and drivers are in the required state.
						AssertRequiredServiceAndDriverState();
						exceptionOccurred = false;
						break;
					}
					catch (Exception)
					{
						//It appears the real cause for this is that sc wasn't ready yet to provide the state in the AssertRequiredServiceAndDriverState
						exceptionOccurred = true;

						_logManager.WriteDebug($"required services lwluserapp and/or brisatec_proc_info are not started, trying again...");
						Thread.Sleep(1000);
					}
				}

				// After 60 failures one more call runs outside the inner try, so its exception
				// reaches the outer catch, which logs and rethrows.
				if (exceptionOccurred)
				{
					AssertRequiredServiceAndDriverState();
				}

				//Start listening for process changes.
				StartStop(true);

				Listen();

				// Set only after activation and Listen both succeed, so after a failed Start, Stop
				// skips StopListening.
				_started = true;
			}
			catch (Exception ex)
			{
				_logManager.WriteDebug("ProcessMonitorManager.Start exception");
				_logManager.WriteError(ex);
				throw;
			}
		}

		public void Stop()
		{
			try
			{
				if (_started)
				{
					_logManager.WriteDebug("ProcessMonitorManager.Stop");
					StopListening();
				}
				else
				{
					_logManager.WriteDebug("ProcessMonitorManager.Stop Skipping, not started");
				}
				// Not reached when StopListening throws, so _started stays true and a later Stop
				// tries again.
				_started = false;
			}
			catch (Exception ex)
			{
				_logManager.WriteDebug("ProcessMonitorManager.Stop exception");
				_logManager.WriteError(ex);
				throw;
			}
		}

		/// <summary>
		/// Attaching as a debugger suspends every thread of the target. The P/Invoke reports
		/// failure through its return value rather than by throwing, so that value is returned.
		/// </summary>
		public bool PauseProcess(int processId)
		{
			try
			{
				return DebugActiveProcess(processId);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Detaches only when pausedProcess is true, i.e. when the caller passes back what
		/// PauseProcess returned; failures are ignored. The debugger is the thread that called
		/// DebugActiveProcess, so the detach has to come from that same thread.
		/// </summary>
		public void ResumeProcess(int processId, bool pausedProcess)
		{
			if (pausedProcess)
			{
				try
				{
					DebugActiveProcessStop(processId);
				}
				catch
				{
					//Don't care if we fail to stop debugging, it is fine.
				}
			}
		}

		/// <summary>
		/// Starts the service only when its state is exactly Stop, leaving pending or running
		/// states alone; any exception goes back to Start's retry loop.
		/// </summary>
		private void AssertRequiredServiceAndDriverState()
		{
			if (ServiceInstaller.GetServiceStatus("brisatec_proc_info") == ServiceState.Stop)
			{
				ServiceInstaller.StartService("brisatec_proc_info");
			}
		}

		/// <summary>
		/// Copying the delegate first means a handler removed between the null check and the call
		/// cannot cause a null reference.
		/// </summary>
		private void RaiseProcessChangedEvent(ProcessChangedEventArgs e)
		{
			EventHandler<ProcessChangedEventArgs> handler = ProcessChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// Sends ACTIVATE_MONITORING with a 4-byte ActivateInfo; the finally closes the handle and
		/// frees the buffer on success and on failure alike.
		/// </summary>
		private void StartStop(bool start)
		{
			IntPtr driverHandle = IntPtr.Zero;
			IntPtr activateInfoPtr = IntPtr.Zero;

			try
			{
				_logManager.WriteDebug("ProcessMonitorManager.StartStop start: " + start);
				_logManager.WriteDebug("ProcessMonitorManager.StartStop GetDriveHandle");

				driverHandle = GetDriverHandle();
				if (driverHandle == IntPtr.Zero)
				{
					throw new Exception("Failed to get driver handle. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				_logManager.WriteDebug("ProcessMonitorManager.StartStop DeviceIoControl");

				var activateInfo = new ActivateInfo { bActivate = start };
				activateInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ActivateInfo)));
				Marshal.StructureToPtr(activateInfo, activateInfoPtr, true);
				uint bytesReturned = 0;
				if (!DeviceIoControl(driverHandle, IOCTL_PROCOBSRV_ACTIVATE_MONITORING, activateInfoPtr, Marshal.SizeOf(typeof(ActivateInfo)), IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero))
				{
					throw new Exception("Failed to activate/deactivate monitoring. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				_logManager.WriteDebug("ProcessMonitorManager.StartStop end");
			}
			catch (Exception ex)
			{
				_logManager.WriteDebug("ProcessMonitorManager.StartStop exception");
				_logManager.WriteError(ex);
				throw;
			}
			finally
			{
				if (driverHandle != IntPtr.Zero)
					CloseHandle(driverHandle);

				if (activateInfoPtr != IntPtr.Zero)
					Marshal.FreeHGlobal(activateInfoPtr);
			}
		}

		/// <summary>
		/// Builds the two wait handles, registers this client with the driver and starts the
		/// monitor thread, which captures both handles when it starts.
		/// </summary>
		private void Listen()
		{
			IntPtr driverHandle = IntPtr.Zero;
			IntPtr clientInfoPtr = IntPtr.Zero;
			IntPtr clientIndexPtr = IntPtr.Zero;

			try
			{
				_logManager.WriteDebug("ProcessMonitorManager.Listen CreateEvent stopMonitoringEvent");

				// A stop event left over from an earlier run is closed before a new one is made.
				if (_stopMonitoringEvent != IntPtr.Zero)
				{
					CloseHandle(_stopMonitoringEvent);
					_stopMonitoringEvent = IntPtr.Zero;
				}
				// Manual reset keeps it signaled once set, so the monitor thread sees it no matter
				// when it next waits.
				_stopMonitoringEvent = CreateEvent(IntPtr.Zero, true, false, null);
				if (_stopMonitoringEvent == IntPtr.Zero)
				{
					throw new Exception("Unable to create stop monitoring event. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				_logManager.WriteDebug("ProcessMonitorManager.Listen CreateEvent activityEvent");

				// The name is the local time to the millisecond, e.g.
				// Global\2024-05-01-13-45-10-123, and the Global prefix puts it in the namespace
				// shared across sessions.
				var evName = @"Global\" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff");
				_activityEvent = CreateEvent(IntPtr.Zero, false, false, evName);
				if (_activityEvent == IntPtr.Zero)
				{
					throw new Exception("Failed to create activity event. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				_logManager.WriteDebug("ProcessMonitorManager.Listen GetDriveHandle");

				driverHandle = GetDriverHandle();
				if (driverHandle == IntPtr.Zero)
				{
					throw new Exception("Failed to get driver handle. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				_logManager.WriteDebug("ProcessMonitorManager.Listen DeviceIoControl");

				// Kernel mode reaches the same Global event through \BaseNamedObjects; with the
				// time format the path is 18 + 7 + 23 = 48 chars, well under the 128-char field.
				var kernEventName = @"\BaseNamedObjects\" + evName;
				_logManager.WriteDebug("ProcessMonitorManager.Listen kernEventName: " + kernEventName);
				var clientInfo = new ClientInfo { EventName = new char[128] };
				// At most 128 chars are copied; the rest of the fresh array stays zero and
				// terminates the name.
				Array.Copy(kernEventName.ToCharArray(), clientInfo.EventName, Math.Min(kernEventName.Length, 128));

				//Allocate space for 1 ClientInfo in unmanaged memory
				clientInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ClientInfo)));
				Marshal.StructureToPtr(clientInfo, clientInfoPtr, true);

				clientIndexPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
				uint bytesReturned = 0;

				// Cleared before the call so a failed registration never leaves an older index in
				// place.
				_clientIndex = 0;

				if (!DeviceIoControl(driverHandle, IOCTL_PROCOBSRV_ADD_CLIENT, clientInfoPtr, Marshal.SizeOf(typeof(ClientInfo)), clientIndexPtr, Marshal.SizeOf(typeof(uint)), ref bytesReturned, IntPtr.Zero))
				{
					throw new Exception("Failed to add client. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				// The driver writes the new index into the 4-byte output buffer.
				_clientIndex = (uint)Marshal.ReadInt32(clientIndexPtr);

				_logManager.WriteDebug("ProcessMonitorManager.Listen _clientIndex: " + _clientIndex);

				// Threads default to foreground, so this one keeps the process alive until the
				// stop event ends its loop.
				_monitorThread = new Thread(MonitorThreadDoWork) { Priority = ThreadPriority.Highest };
				_monitorThread.Start();
			}
			catch (Exception ex)
			{
				_logManager.WriteDebug("ProcessMonitorManager.Listen exception");
				_logManager.WriteError(ex);
				throw;
			}
			finally
			{
				if (driverHandle != IntPtr.Zero)
					CloseHandle(driverHandle);

				if (clientInfoPtr != IntPtr.Zero)
					Marshal.FreeHGlobal(clientInfoPtr);

				if (clientIndexPtr != IntPtr.Zero)
					Marshal.FreeHGlobal(clientIndexPtr);

			}
		}

		/// <summary>
		/// Handle order fixes the meaning of the wait result: 0 is stop and 1 is activity. When
		/// both are signaled the lowest index is returned, so stop wins.
		/// </summary>
		private void MonitorThreadDoWork()
		{
			_logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork Started");

			var handles = new[] { _stopMonitoringEvent, _activityEvent };

			while (true)
			{
				try
				{
					var waitResult = WaitForMultipleObjects(2, handles, false, uint.MaxValue);

					//WAIT_FAILED
					if (waitResult == uint.MaxValue)
					{
						_logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork WAIT_FAILED.  Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
						break;
					}

					//WAIT_OBJECT_0 + 0 = stopped event
					if (waitResult == 0)
					{
						_logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork Stop monitoring message received.");
						break;
					}

					//WAIT_OBJECT_0 + i, where 0 < i < nCount
					if (waitResult == 1)
					{
						// A fresh thread per signal lets several GET_PROCINFO requests be pending
						// at once, which is why the cache locks.
						var activityThread = new Thread(ActivityThreadDoWork) { Priority = ThreadPriority.Highest };
						activityThread.Start();
						continue;
					}

					_logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork unknown waitResult: " + waitResult);
					continue;
				}
				catch (Exception ex)
				{
					_logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork exception");
					_logManager.WriteError(ex);
				}
			}

			_logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork Stopped");
		}

		/// <summary>
		/// Fetches one batch of records for _clientIndex and raises ProcessChanged. Increment comes
		/// before the try so the Set in finally always balances it.
		/// </summary>
		private void ActivityThreadDoWork()
		{
			IntPtr driverHandle = IntPtr.Zero;
			IntPtr clientInfoPtr = IntPtr.Zero;
			IntPtr clientIndexPtr = IntPtr.Zero;
			IntPtr overlappedPtr = IntPtr.Zero;
			IntPtr eventHandle = IntPtr.Zero;

			_resetEvent.Increment();

			try
			{
				driverHandle = GetDriverHandle();
				if (driverHandle == IntPtr.Zero)
				{
					throw new Exception("Failed to get driver handle. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				// Each request gets its own manual-reset event; eventHandle keeps it so the
				// finally can close it.
				var overlapped = new Overlapped { hEvent = eventHandle = CreateEvent(IntPtr.Zero, true, false, null) };

				if (overlapped.hEvent == IntPtr.Zero)
				{
					throw new Exception("Unable to create stop overlapped event. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				clientIndexPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
				Marshal.WriteInt32(clientIndexPtr, (int)_clientIndex);

				var clientInfo = new ClientInfo();
				clientInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ClientInfo)));
				Marshal.StructureToPtr(clientInfo, clientInfoPtr, true);

				overlappedPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Overlapped)));
				// The OVERLAPPED lives in unmanaged memory, so its address stays fixed while the
				// request is pending and is freed only after GetOverlappedResult returns.
				Marshal.StructureToPtr(overlapped, overlappedPtr, true);

				uint bytesTransferred = 0;

				// If the driver completes the request asynchronously, this returns false with
				// ERROR_IO_PENDING, and GetOverlappedResult below waits for it.
				const int ERROR_IO_PENDING = 997;
				if (!DeviceIoControl(driverHandle, IOCTL_PROCOBSRV_GET_PROCINFO, clientIndexPtr, Marshal.SizeOf(typeof(uint)), clientInfoPtr, Marshal.SizeOf(typeof(ClientInfo)), ref bytesTransferred, overlappedPtr) && Marshal.GetLastWin32Error() != ERROR_IO_PENDING)
				{
					throw new Exception("Failed to submit information request. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				uint numberOfBytesTransferred = 0;
				// When DeviceIoControl completed at once, this returns immediately with the same
				// result.
				if (!GetOverlappedResult(driverHandle, overlappedPtr, ref numberOfBytesTransferred, true))
				{
					throw new Exception("Failed to get overlapped result output. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				var idx = 0;
				clientInfo = (ClientInfo)Marshal.PtrToStructure(clientInfoPtr, typeof(ClientInfo));
				var info = clientInfo.ProcInfo[idx];

				var processes = new List<ProcessChange>();

				while (info.hParentId != 0 && info.hProcessId != 0 && idx < MAX_INFO_LENGTH)
				{
					var processId = (int)info.hProcessId;

					uint sessionId;
					// On creation the session is queried while the process still exists and is
					// cached for its later exit.
					if (info.bCreate)
					{
						ProcessIdToSessionId((uint)processId, out sessionId);
						_processSessionCache.Add(processId, (int)sessionId);
					}
					else
					{
						// On exit the cached session is preferred, because the process may already
						// be gone; the live query is only a fallback.
						var cachedSessionId = _processSessionCache.Get(processId);

						if (cachedSessionId != null)
						{
							sessionId = (uint)cachedSessionId;
						}
						else
						{
							ProcessIdToSessionId((uint)processId, out sessionId);
							_logManager.WriteDebug("unable to find session id, was not in cache, attempting to retrieve from closed process.  session id = " + sessionId);
						}

						// Removed on exit, so the cache holds only processes seen starting and not
						// yet seen exiting.
						_processSessionCache.Remove(processId);
					}

					// Index of the first NUL, or -1 when there is none; both -1 and 0 fall through
					// to the whole 260-char buffer.
					var nBytes = Array.IndexOf(info.ProcessName, '\0');

					var processName = nBytes > 0 && nBytes < info.ProcessName.Length ? new string(info.ProcessName, 0, nBytes) : new string(info.ProcessName);
					var processShortName = ToProcessShortName(processName);

					var type = info.bCreate ? ProcessChangeType.Started : ProcessChangeType.Stopped;
					processes.Add(new ProcessChange { Id = processId, SessionId = (int)sessionId, Name = processShortName, Type = type, FullPath = processName, Created = info.bCreate });
					idx++;

					info = idx < MAX_INFO_LENGTH ? clientInfo.ProcInfo[idx] : default(ProcessCallbackInfo);
				}

				// Raised even when the first record is empty, in which case the list has no
				// entries.
				RaiseProcessChangedEvent(new ProcessChangedEventArgs(processes));
			}
			catch (Exception ex)
			{
				_logManager.WriteDebug("ProcessMonitorManager.Listen exception");
				_logManager.WriteError(ex);
			}
			finally
			{
				_resetEvent.Set();

				if (driverHandle != IntPtr.Zero)
					CloseHandle(driverHandle);

				if (clientInfoPtr != IntPtr.Zero)
					Marshal.FreeHGlobal(clientInfoPtr);

				if (clientIndexPtr != IntPtr.Zero)
					Marshal.FreeHGlobal(clientIndexPtr);

				if (overlappedPtr != IntPtr.Zero)
					Marshal.FreeHGlobal(overlappedPtr);

				if (eventHandle != IntPtr.Zero)
					CloseHandle(eventHandle);
			}
		}

		/// <summary>
		/// Keeps the last backslash-separated part, e.g. C:\Tools\app.exe gives app.exe. A name
		/// made only of backslashes leaves no parts and throws, and the worker's catch then drops
		/// the whole batch.
		/// </summary>
		private static string ToProcessShortName(string processName)
		{
			var splitName = processName.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			return splitName[splitName.Length - 1].Trim('\u0000');
		}

		/// <summary>
		/// Order matters: signal stop, let workers finish, close the event, then REM_CLIENT. A
		/// second call skips the event part but still sends the removal.
		/// </summary>
		private void StopListening()
		{
			IntPtr driverHandle = IntPtr.Zero;
			IntPtr clientIndexPtr = IntPtr.Zero;

			try
			{
				if (_stopMonitoringEvent != IntPtr.Zero)
				{
					_logManager.WriteDebug("ProcessMonitorManager.StopListening Stopping the process notification thread.");

					SetEvent(_stopMonitoringEvent);

					//Wait up to 10 sec for all the thread activity to finish.
					_resetEvent.WaitAll(10 * 1000);

					// Reached whether WaitAll finished or timed out; its result is not checked.
					CloseHandle(_stopMonitoringEvent);

					_stopMonitoringEvent = IntPtr.Zero;
				}

				_logManager.WriteDebug("ProcessMonitorManager.StopListening GetDriveHandle");

				driverHandle = GetDriverHandle();
				if (driverHandle == IntPtr.Zero)
				{
					throw new Exception("Failed to get driver handle. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}

				_logManager.WriteDebug("ProcessMonitorManager.StopListening DeviceIoControl");

				clientIndexPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
				// Same index Listen stored from ADD_CLIENT.
				Marshal.WriteInt32(clientIndexPtr, (int)_clientIndex);

				_logManager.WriteDebug("ProcessMonitorManager.StopListening _clientIndex: " + _clientIndex);

				uint bytesReturned = 0;
				if (!DeviceIoControl(driverHandle, IOCTL_PROCOBSRV_REM_CLIENT, clientIndexPtr, Marshal.SizeOf(typeof(uint)), IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero))
				{
					throw new Exception("Failed to remote client. Error: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
				}
			}
			catch (Exception ex)
			{
				_logManager.WriteDebug("ProcessMonitorManager.StopListening exception");
				_logManager.WriteError(ex);
				throw;
			}
			finally
			{
				if (driverHandle != IntPtr.Zero)
					CloseHandle(driverHandle);

				if (clientIndexPtr != IntPtr.Zero)
					Marshal.FreeHGlobal(clientIndexPtr);
			}
		}

		/// <summary>
		/// Opens the existing device for read and write with the overlapped flag that the
		/// asynchronous GET_PROCINFO needs; each caller owns and closes the handle.
		/// </summary>
		private IntPtr GetDriverHandle()
		{
			return CreateFile(DriverFile, FileAccess.GenericRead | FileAccess.GenericWrite, FileShare.Read | FileShare.Write,
				IntPtr.Zero, FileMode.OpenExisting, FileAttributes.Overlapped, IntPtr.Zero);
		}

		/// <summary>
		/// Field order and sizes make up the byte layout of one record: four 64-bit values, two
		/// 260-char UTF-16 buffers and a 4-byte BOOL.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct ProcessCallbackInfo
		{
			public ulong hParentId;
			public ulong hProcessId;
			public ulong ProcessNameLength;
			public ulong ParentNameLength;

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PROC)]
			public char[] ProcessName;

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PROC)]
			public char[] ParentName;
			public bool bCreate;
		}

		/// <summary>
		/// A class with sequential layout matching Win32 OVERLAPPED; it is copied to unmanaged
		/// memory before use, never passed by reference.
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

		[DllImport("kernel32.dll")]
		public static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);
		/// <summary>
		/// DeviceType fills bits 16-31, Access bits 14-15, Function bits 2-13 and Method bits 0-1.
		/// </summary>
		private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
		{
			return (DeviceType << 16) | (Access << 14) | (Function << 2) | Method;
		}

		/// <summary>
		/// Every member locks the instance because concurrent worker threads add, read and remove
		/// entries.
		/// </summary>
		private class ProcessSessionCache
		{
			readonly Dictionary<int, int> _data = new Dictionary<int, int>();

			/// <summary>
			/// A repeated process id replaces the old entry instead of throwing, since ids can be
			/// reused after a process exits.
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

			/// <summary>
			/// Removing an absent id does nothing.
			/// </summary>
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
			/// Returns null when the id was never seen starting or was already removed.
			/// </summary>
			public int? Get(int processId)
			{
				lock (this)
				{
					return _data.ContainsKey(processId) ? _data[processId] : (int?)null;
				}
			}
		}

		/// <summary>
		/// Win32 access mask values; GetDriverHandle uses only GenericRead and GenericWrite.
		/// </summary>
		[Flags]
		enum FileAccess : uint
		{
			//  Standart Section

			AccessSystemSecurity = 0x1000000,   // AccessSystemAcl access type
			MaximumAllowed = 0x2000000,     // MaximumAllowed access type

			Delete = 0x10000,
			ReadControl = 0x20000,
			WriteDAC = 0x40000,
			WriteOwner = 0x80000,
			Synchronize = 0x100000,

			StandardRightsRequired = 0xF0000,
			StandardRightsRead = ReadControl,
			StandardRightsWrite = ReadControl,
			StandardRightsExecute = ReadControl,
			StandardRightsAll = 0x1F0000,
			SpecificRightsAll = 0xFFFF,

			// Directory Specific Object Access Rights

			FILE_READ_DATA = 0x0001,        // file & pipe
			FILE_LIST_DIRECTORY = 0x0001,       // directory

			FILE_WRITE_DATA = 0x0002,       // file & pipe
			FILE_ADD_FILE = 0x0002,     // directory

			FILE_APPEND_DATA = 0x0004,      // file
			FILE_ADD_SUBDIRECTORY = 0x0004,     // directory
			FILE_CREATE_PIPE_INSTANCE = 0x0004, // named pipe


			FILE_READ_EA = 0x0008,      // file & directory

			FILE_WRITE_EA = 0x0010,     // file & directory

			FILE_EXECUTE = 0x0020,      // file
			FILE_TRAVERSE = 0x0020,     // directory


			FILE_DELETE_CHILD = 0x0040,     // directory

			FILE_READ_ATTRIBUTES = 0x0080,      // all


			FILE_WRITE_ATTRIBUTES = 0x0100,     // all

			// Generic Section

			GenericRead = 0x80000000,
			GenericWrite = 0x40000000,
			GenericExecute = 0x20000000,
			GenericAll = 0x10000000,

			SPECIFIC_RIGHTS_ALL = 0x00FFFF,
			FILE_ALL_ACCESS =
			StandardRightsRequired |
			Synchronize |
			0x1FF,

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

		[Flags]
		enum FileShare : uint
		{
			None = 0x00000000,
			Read = 0x00000001,
			Write = 0x00000002,
			Delete = 0x00000004
		}

		/// <summary>
		/// Win32 creation dispositions; OpenExisting makes CreateFile fail when the device does not
		/// exist.
		/// </summary>
		enum FileMode : uint
		{
			New = 1,
			CreateAlways = 2,
			OpenExisting = 3,
			OpenAlways = 4,
			TruncateExisting = 5
		}

		/// <summary>
		/// Win32 attribute and flag values; Overlapped is the flag that permits asynchronous
		/// requests on the handle.
		/// </summary>
		[Flags]
		enum FileAttributes : uint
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
	}
}

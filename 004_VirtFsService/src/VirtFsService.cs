/*
 * Runs the virtual file system and registry managers as a Windows service, and reacts to session
 * changes and to shutdown. At logon, the session is passed to the registry and file system
 * managers, and pending Appstream applications may be submitted. The user's SID and profile path
 * are then cached by session ID. At logoff, the session is removed from both managers and from
 * every CAP the CAP manager lists, the profile redirect is deleted using the cached values, and
 * both cache entries are dropped. OnStop runs its teardown once and ends by asking the host to
 * stop. A second, console-hosted lifetime only logs at start and stops the file system and
 * registry managers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Ninject;
using Ninject.Extensions.Logging;
using callback;
using VirtFsService.Api;
using VirtFsService.Bundle;
using VirtFsService.Caching;
using VirtFsService.Util;
using VirtFsService.Util.Native;
using VirtFsService.VirtualFs;
using VirtFsService.VirtualFs.DiskShadow;
using VirtFsService.VirtualReg;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace VirtFsService
{
  public class VirtFsService : WindowsServiceLifetime
  {
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly ILogger _logger;
    private readonly IBundleManager _bundleManager;
    private readonly ICapManager _capManager;
    private readonly IVirtualFsManager _fsManager;
    private readonly IVirtualRegManager _regManager;
    private readonly IDiskShadowManager _diskShadowManager;
    private readonly IRegistryCaptureManager _registryCaptureManager;
    /// <summary>
    /// Both caches are keyed by session ID and are filled only at logon. Logoff reads them before
    /// removing its entries, so a logoff with no cached logon finds nothing to clean up.
    /// </summary>
    private readonly ConcurrentDictionary<int, string> _profileCache = new ConcurrentDictionary<int, string>();
    private readonly ConcurrentDictionary<int, string> _sidCache = new ConcurrentDictionary<int, string>();
    /// <summary>
    /// Set on the first OnStop so that a later call, such as a stop request after OnShutdown,
    /// returns at once instead of repeating the teardown.
    /// </summary>
    private bool _isStopping;
    /// <summary>
    /// Well-known SID of the LocalSystem account. When GetUserSid returns it, the code treats that
    /// as no interactive user SID having been found.
    /// </summary>
    private const string LOCAL_SYSTEM_SID = "S-1-5-18";
    private System.ComponentModel.IContainer components;

    public VirtFsService(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, IOptions<HostOptions> optionsAccessor,
        ILogger logger, IVirtualFsManager fsManager, IVirtualRegManager regManager, ICapManager capManager,
        IDiskShadowManager diskShadowManager, IBundleManager bundleManager,
        IRegistryCaptureManager registryCaptureManager)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
    {
      _applicationLifetime = applicationLifetime;
      _logger = logger;
      _fsManager = fsManager;
      _regManager = regManager;
      _capManager = capManager;
      _diskShadowManager = diskShadowManager;
      _bundleManager = bundleManager;
      _registryCaptureManager = registryCaptureManager;
      // Opting in to these notifications is what makes the service control manager call
      // OnSessionChange and OnShutdown below.
      CanHandleSessionChangeEvent = true;
      CanShutdown = true;
      // Sets ServiceName and creates the component container that Dispose releases.
      InitializeComponent();
    }

    protected override void OnShutdown()
    {
      _logger.Info ("Handling shutdown event.");
      // Shutdown reuses the full stop sequence, and the _isStopping flag keeps a later OnStop from
      // running it a second time.
      OnStop();
      _logger.Info ("Shutdown event completed.");
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
      base.OnSessionChange(changeDescription);
      // An exception from any case is logged here and not rethrown, so a failing session event
      // does not escape the service callback.
      try
      {
        switch (changeDescription.Reason)
        {
          case SessionChangeReason.SessionLogon:
            _logger.Debug($"Got user logon notification for newly created session: {changeDescription.SessionId}");
            _regManager.HandleLogon(changeDescription.SessionId);
            _fsManager.HandleLogon(changeDescription.SessionId);
            if (Properties.Settings.Default.AppstreamMode)
            {
              HandleAppstreamLogon(changeDescription);
            }

            _logger.Debug ($"Looking up SID for session: {changeDescription.SessionId}");
            // The SID is cached even when it is LocalSystem, so that logoff can still remove it.
            // If the session ID already has an entry, TryAdd returns false and leaves the old
            // value in place.
            var sid = SessionUtil.GetUserSid((uint) changeDescription.SessionId);
            _sidCache.TryAdd (changeDescription.SessionId, sid);
            // A LocalSystem result means no user SID was resolved. No profile path is cached in
            // that case, so logoff will have no redirect to remove for this session.
            if (!sid.Equals(LOCAL_SYSTEM_SID))
            {
              _logger.Debug ("Resolving profile image path value for user: " + sid);
              var profilePath = ProfileUtil.GetUserProfilePath (sid);
              _logger.Debug ("Profile image path resolved to value: " + profilePath);
              // A null profile path is only logged. Logoff for this session then takes the branch
              // that finds nothing in the profile cache.
              if (profilePath != null) _profileCache.TryAdd (changeDescription.SessionId, profilePath);
              else _logger.Warn ("Unable to locate user profile image path value for SID: " + sid);
            }
            else
            {
              _logger.Warn($"Unable to get user SID for session: {changeDescription.SessionId}. " +
                           $"Automatic reparse management will be disabled for this session.");
            }

            break;
          case SessionChangeReason.RemoteConnect:
            //Remote session with user logged on now attempted connect.
            _logger.Debug ($"Looking up SID for session: {changeDescription.SessionId}");
            // The remote user's SID is looked up for logging only; neither cache is changed.
            var remoteSid = SessionUtil.GetUserSid((uint) changeDescription.SessionId);
            _logger.Debug ("Connected user SID: " + remoteSid + ".");
            
            break;
          case SessionChangeReason.SessionLogoff:
            _logger.Debug($"Got user logon notification for logged off session: {changeDescription.SessionId}");
            
            _logger.Debug($"Removing session: {changeDescription.SessionId} from FS allowed session list.");
            _fsManager.RemoveAllowedSession(changeDescription.SessionId);
            _logger.Debug($"Removing session: {changeDescription.SessionId} from registry allowed session list.");
            _regManager.RemoveAllowedSession(changeDescription.SessionId);

            // This is for the reboot required Cap case. Our reboot has evicted any connected users from the system, including
            // ones that are members of that Cap. We need to remove their session from the allowed session set of any
            // such CAPS, so that when they log back in, will be allowed to access the previously loaded restart required
            // Cap.
            _logger.Debug("Updating active CAP list to reflect session logoff");
            // RemoveAllowedSession is called for every CAP that GetAllInfo returns, without first
            // checking whether the session belongs to it.
            var activeCaps = _capManager.GetAllInfo();
            foreach (var activeCap in activeCaps)
            {
              _capManager.RemoveAllowedSession(activeCap.CapFilePath, changeDescription.SessionId);
            }
            
            // The cached profile path decides whether a reparse directory is deleted. The SID
            // cached for the session at logon is passed along with it.
            _profileCache.TryGetValue (changeDescription.SessionId, out var userProfile);
            if (userProfile != null)
            {
              _sidCache.TryGetValue (changeDescription.SessionId, out var userSid);
              _logger.Debug ($"Removing any redirect for the path: {userProfile}. User SID found: {userSid}.");
              _fsManager.DeleteReparseDirectory (userSid, userProfile);
              _logger.Debug ($"Redirect for: {userProfile} has been removed.");
              _profileCache.TryRemove (changeDescription.SessionId, out _);
            }
            else
            {
              _logger.Debug ($"Couldn't find profile information for session: {changeDescription.SessionId} in cache. " +
                             $"Nothing to do.");
            }

            // The SID entry is removed independently of the profile branch above. Sessions that
            // cached only a SID, such as LocalSystem ones, are therefore cleaned up too.
            if (_sidCache.TryRemove (changeDescription.SessionId, out var removedSid))
            {
              _logger.Debug ($"Removed SID: {removedSid} from cache for session: {changeDescription.SessionId}.");
            }

            break;
          case SessionChangeReason.ConsoleConnect:
            // Uses the cached SID when one exists and falls back to a fresh lookup, whose result
            // is not cached. A LocalSystem result is logged as a failed lookup, but because it is
            // non-empty it is still reported as the connecting user below.
            _sidCache.TryGetValue (changeDescription.SessionId, out var consoleSid);
            if (string.IsNullOrEmpty (consoleSid))
            {
              consoleSid = SessionUtil.GetUserSid((uint) changeDescription.SessionId);
              if (consoleSid == LOCAL_SYSTEM_SID)
              { 
                _logger.Debug ($"Could not lookup user's SID for session: {changeDescription.SessionId}.");
              }
            }
            
            if (!string.IsNullOrEmpty (consoleSid))
            {
              _logger.Debug ("Got console connect for user: " + consoleSid + ".");
            }
            
            break;
          default:
            _logger.Debug ($"Session change event happened: {changeDescription.Reason}");
            break;
        }
      }
      catch (Exception ex)
      {
        _logger.Error ($"Error handling session change event: {ex}");
      }
    }

    /// <summary>
    /// Deletes the mount of each bundle returned for the SID. It then starts a background thread
    /// that waits for explorer in the given session before launching that user's bundle processes.
    /// The method returns as soon as the thread starts, and IsBackground keeps the waiting thread
    /// from holding the process open at exit.
    /// </summary>
    private void LaunchUserBundles(string userSid, int sessionId)
    {
      var bundleInfos = _bundleManager.GetBundles (userSid);
      foreach (var bundleInfo in bundleInfos)
      {
        _bundleManager.DeleteMount (bundleInfo);
      }

      var thr = new Thread (() =>
      {
        // Poll once a second until an Explorer process is running in the user session.
        do
        {
          Thread.Sleep(1000);
        } while (!Process.GetProcessesByName ("explorer").Any (proc => proc.SessionId == sessionId));

        // A LocalSystem SID passed in is resolved again from the session ID once explorer is up.
        // Any other SID is used as given.
        if (userSid.Equals(LOCAL_SYSTEM_SID, StringComparison.OrdinalIgnoreCase))
        {
          _logger.Info ("Attempting to resolve after waiting for explorer.");
          userSid = SessionUtil.GetUserSid((uint) sessionId);
          _logger.Info ("User SID after resolution: " + userSid + ".");
        }
        
        _logger.Info ($"Launching bundle processes for user: {userSid} in user's session: {sessionId}.");
        _bundleManager.LaunchBundleProcesses (sessionId, userSid);
      }) {IsBackground = true};
      thr.Start();
    }

    /// <summary>
    /// Resolves the session user's SID synchronously, then submits that user's pending Appstream
    /// applications on the thread pool and returns without waiting. The continuation only logs the
    /// outcome.
    /// </summary>
    private void HandleAppstreamLogon(SessionChangeDescription changeDescription)
    {
      _logger.Debug("Appstream mode detected. Activating any delayed applications because Appstream does not support system level assignemnts.");
      var sid = SessionUtil.GetUserSid((uint) changeDescription.SessionId);
      _logger.Debug($"Got user SID: {sid} for session: {changeDescription.SessionId}");
      Task.Run(() =>
        {
          var client = new Appstream.AppstreamClient();
          var pendingAppsResult = Appstream.AppstreamManager.SubmitPendingApplications(client, sid);
          return pendingAppsResult;
        }).ContinueWith(task =>
        {
          // The Exception is checked first because reading Result on a faulted task would rethrow
          // the fault as an AggregateException inside the continuation.
          if(task.Exception != null)
          {
            _logger.Error($"Error occurred in on boot Appstream submittal. Error: {task.Exception}");
            return;
          }
          _logger.Debug($"Appstream submittal concluded. Success: {task.Result}");
        });
      _logger.Debug("Appstream submittal task started");
    }

    /// <summary>
    /// Runs synchronously as part of OnStop. It first clears the tracked applications, then removes
    /// each currently deployed application one at a time, blocking until each removal finishes.
    /// </summary>
    private void ClearAllAppstreamApps()
    {
      var client = new Appstream.AppstreamClient();
      var cleanupResult = Appstream.AppstreamManager.ClearTrackedApplications(client);
      _logger.Debug($"Tracked Appstream cleanup completed. Success: {cleanupResult}");
      var appList = client.GetCurrentApplications();
      _logger.Debug($"Currently there are: {appList.Count} Appstream applications deployed.");
      // Each element deconstructs into the owning user's SID and one application. Removal requests
      // are sent per pair, so a failure is logged for that pair alone.
      foreach(var (userSid, application) in appList)
      {
        _logger.Debug($"Issuing request to clear application: {application.DisplayName} for user SID: {userSid}.");
        var removeAppsTask =
          client.RemoveApps(userSid,
                            new List<AppStream.ApplicationCatalogService.Model.Application> { application });
        _logger.Debug($"Waiting for result of removal of application: {application.DisplayName} for user SID: {userSid}.");
        // Wait throws an AggregateException if removal faults; it is logged and the loop moves on
        // so the rest of OnStop still runs.
        try
        {
          removeAppsTask.Wait();
        }
        catch (AggregateException ex)
        {
          _logger.Error($"Error removing application: {application.DisplayName} for user SID: {userSid}. Error: {ex}");
          continue;
        }
        // False means the removal task finished without throwing but reported failure. It is
        // logged, and the loop goes on to the next application.
        if(!removeAppsTask.Result)
        {
          _logger.Error($"Failed to remove application: {application.DisplayName} for user SID: {userSid}.");
        }
        else
        {
          _logger.Debug($"Application: {application.DisplayName} removed for SID: {userSid}.");
        }
      }
    }

    /// <summary>
    /// The teardown steps run in sequence on the calling thread. Only registry capture cleanup and
    /// StopApplication catch exceptions, so a throw from a manager's Stop, the disk shadow Dispose
    /// or Appstream clearing ends OnStop before the host is asked to stop.
    /// </summary>
    protected override void OnStop()
    {
      if (_isStopping)
      {
        _logger.Info("Stopping service. Already in stopping state.");
        return;
      }
      // The flag is set before any teardown work, so a repeated call returns early even if this
      // one later throws.
      _isStopping = true;

      _logger.Info("Stop service request received");
      // Stop the FS Manager and wait until it completes.
      _logger.Info("Stopping FS manager.");
      _fsManager.Stop(true);
      _logger.Info("FS manager stopped. Stopping registry manager.");
      _regManager.Stop(true);
      _logger.Info("Registry manager stopped.");
      
      // Clean up the registry capture manager to stop collecting changes
      _logger.Info("Cleaning up registry capture manager.");
      try
      {
        _registryCaptureManager.Cleanup();
      }
      catch (Exception ex)
      {
        _logger.Error($"Error cleaning up registry capture manager: {ex}");
      }
      _logger.Info("Registry capture manager cleanup complete.");
      
      _logger.Info("Shutting down disk shadow manager.");
      // The disk shadow manager is disposed only if its runtime type implements IDisposable;
      // otherwise this step only logs.
      if(_diskShadowManager is IDisposable concDispMgr)
       concDispMgr.Dispose();
      _logger.Info("Disk shadow manager shut down successfully");
      if (Properties.Settings.Default.AppstreamMode)
      {
        _logger.Debug("Clearing Appstream Applications");
        ClearAllAppstreamApps();
        _logger.Debug("Appstream clear operations complete.");
      }

      // Then stop the service.
      try
      {
        // StopApplication asks the generic host to begin its own shutdown. A failure here is
        // logged and not rethrown.
        _applicationLifetime.StopApplication();
      }
      catch (Exception ex)
      {
        _logger.Error($"Error stopping application: {ex}");
      }
    }

    /// <summary>
    /// Releases the container created in InitializeComponent before the base lifetime disposes its
    /// own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      ServiceName = "BrisatecContainerService";
    }

  }

  /// <summary>
  /// Lifetime for running in a console. Start only logs startup information, including the
  /// executing assembly's version. Stop stops the file system and registry managers without the
  /// rest of the service's OnStop teardown.
  /// </summary>
  internal class VirtFsServiceConsole : ConsoleLifetime
  {
    private readonly ILogger _logger;
    private readonly IVirtualFsManager _fsManager;
    private readonly IVirtualRegManager _regManager;

    public VirtFsServiceConsole(IHostEnvironment environment, IHostApplicationLifetime applicationLifetime, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, IOptions<ConsoleLifetimeOptions> options, IOptions<HostOptions> optionsAccessor, ILogger logger, IVirtualFsManager fsManager, IVirtualRegManager regManager, ICapManager capManager, IDiskShadowManager diskShadowManager, IBundleManager bundleManager)
        : base(options, environment, applicationLifetime, optionsAccessor)
    {
      // Quick edit is enabled only on Windows, because the console mode calls go to kernel32.
      if (OperatingSystem.IsWindows()) EnableQuickEditMode();
      _logger = logger;
      _fsManager = fsManager;
      _regManager = regManager;
    }

    public void Start()
    {
      _logger.Info("Virtual FileSystem management service starting in debug mode.");
      _logger.Info("Starting API host");
      _logger.Info("Product version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
    }

    public void Stop()
    {
      _logger.Info("Stop request received");
      _fsManager.Stop(true);
      _regManager.Stop(true);
    }

    /// <summary>
    /// -10 is the standard input handle identifier for GetStdHandle, which selects the console
    /// input buffer.
    /// </summary>
    private const int StdInputHandle = -10;
    /// <summary>
    /// 0x00C0 combines the quick edit mode bit (0x0040) with the extended flags bit (0x0080). The
    /// extended flags bit must be set for the quick edit bit to take effect.
    /// </summary>
    private const int EnableQuickEdit = 0x00C0;

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool SetConsoleMode(IntPtr hConsoleHandle, int mode);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out int mode);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int handle);

    /// <summary>
    /// Reads the current input mode and ORs in the quick edit bits so that flags already set are
    /// kept. The native return values are not examined.
    /// </summary>
    public static void EnableQuickEditMode()
    {
      var handle = GetStdHandle(StdInputHandle);
      GetConsoleMode(handle, out var mode);
      mode |= EnableQuickEdit;
      SetConsoleMode(handle, mode);
    }
  }
}

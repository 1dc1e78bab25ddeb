/*
 * Answers reads of local stub files from their disk shadows by hooking a CBFilter file-system
 * filter. Shadows sit in one dictionary keyed case-insensitively by local path. Add creates the
 * stub and filter rules for its folder, and every callback looks the requested file up there,
 * passing through files with no shadow. Size queries and directory listings report the shadow's
 * RemoteSize, and reads are served by IDiskShadow.ReadAsync. Dispose deletes each shadow before
 * stopping the filter.
 */
using callback.CBFSFilter;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using VirtFsService.Api.DiskShadows.Models;
using VirtFsService.Common;
using VirtFsService.Common.Model;
using VirtFsService.Configuration;
using VirtFsService.ErrorHandling;
using VirtFsService.Util;

namespace VirtFsService.VirtualFs.DiskShadow
{
    /// <summary>
    /// Manages a collection of disk shadows.
    /// </summary>
    public class DiskShadowManager : VirtFsService.VirtualFs.IDiskShadowManager, IDisposable
    {
        /// <summary>
        /// The file logger to use when issuing log calls.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Defines a list of cache jobs that are running.
        /// </summary>
        public ConcurrentDictionary<string, PreCacheJobInfo> RunningCacheJobs { get; } =
            new ConcurrentDictionary<string, PreCacheJobInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The disk shadows, by local path.
        /// </summary>
        private readonly ConcurrentDictionary<string, IDiskShadow> _diskShadows = new ConcurrentDictionary<string, IDiskShadow>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One filter shared by all shadows: its callbacks are wired once in the constructor, and
        /// rules are added per folder in Add.
        /// </summary>
        private readonly CBFilter _filter = new CBFilter();
        /// <summary>
        /// This named mutex is machine-wide. Construction blocks until the driver-install holder lets
        /// go, and holds it until the filter has started; a mutex is released only by the thread that
        /// acquired it, so the constructor releases it.
        /// </summary>
        private readonly Mutex _installMutex = new Mutex(false, "BrisatecDriverInstall");
        private readonly VirtFsService.Configuration.IConfigurationManager _configManager;

        /// <summary>
        /// Creates an instance of the DiskShadowManage class.
        /// </summary>
        /// <param name="configManager">The configuration manager to utilize.</param>
        public DiskShadowManager(VirtFsService.Configuration.IConfigurationManager configManager)
        {
            _configManager = configManager;

            Logger.Debug("Waiting for driver infrastructure to be initialized.");
            // Blocks until the machine-wide mutex is free, so the filter is configured and started
            // only after the driver install holder lets go.
            _installMutex.WaitOne();
            Logger.Debug("Driver infrastructure initialized.");

            // Detailed driver logging stays off.
            DriverUtility.SetCbfsLogging(_filter, false);

            DriverUtility.SetCbfsAdvancedStreamContextHandling(_filter, _configManager.CurrentConfig.AdvancedStreamContextHandling);

            // Setup callbacks.
            _filter.OnBeforeReadFile += ReadFileCallback;
            _filter.OnBeforeWriteFile += WriteFileCallback;
            _filter.OnAfterGetFileSizes += GetFileSizesCallback;
            _filter.OnAfterEnumerateDirectory += EnumerateDirectoryCallback;

            // Process cached read/write IO requests too.
            _filter.ProcessCachedIORequests = true;

            // Start listening to local files.
            _filter.StartFilter(5000);
            // Released only after StartFilter returns, on the thread that acquired it, as a Mutex
            // requires.
            _installMutex.ReleaseMutex();
        }

        /// <inheritdoc/>
        public bool Add(IDiskShadow shadow)
        {
            // TryAdd comes first, so a second shadow for the same local path, in any letter case,
            // returns false without touching the disk or the filter.
            if (!_diskShadows.TryAdd(shadow.LocalPath, shadow))
            {
                return false;
            }

            string path = Path.GetDirectoryName(shadow.LocalPath);
            string altPath = FsPath.GetShortPath(path);

            if (string.IsNullOrEmpty(path))
            {
                throw new VirtFsException($"Failed to get directory name for path: {shadow.LocalPath}");
            }

            Directory.CreateDirectory(path);

            // An existing file at the path is kept as is; otherwise an empty stub is created and
            // closed at once, so the filter has a real file to intercept.
            if (!File.Exists(shadow.LocalPath))
            {
                Logger.Debug($"Creating stub file at path: {shadow.LocalPath}");
                using (File.Create(shadow.LocalPath)) { }
                Logger.Debug("Stub file created.");
            }

            // The rule covers every file in the stub's folder, so callbacks also fire for
            // unrelated files there; those pass through because the dictionary lookup misses.
            _filter.AddFilterRule(@$"{path}\*.*", 0, 1024 * 8 * 1024, 0);

            // A second rule is added for the folder form returned by FsPath.GetShortPath, only
            // when that form is non-empty and differs from the long form.
            if (!string.IsNullOrEmpty(altPath) && !altPath.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                _filter.AddFilterRule(@$"{altPath}\*.*", 0, 1024 * 8 * 1024, 0);
            }

            return true;
        }

        /// <inheritdoc/>
        public bool Delete(string localPath)
        {
            // Removing the entry first stops the callbacks from serving the shadow before its stub
            // is deleted. An unknown path returns false.
            if (!_diskShadows.TryRemove(localPath, out IDiskShadow shadow))
            {
                return false;
            }

            try
            {
                Logger.Debug($"Deleting stub file: {localPath}");
                File.Delete(localPath);
                Logger.Debug($"Local path: {localPath} deleted.");
            }
            catch (IOException e)
            {
                // An IOException, such as one from a stub still open elsewhere, is only logged;
                // the shadow stays removed and true is still returned.
                Logger.Debug($"Could not delete local path: {localPath}. Error: {e}");
            }

            return true;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Delete removes entries while this loop walks the values, which ConcurrentDictionary
            // permits. The filter is stopped only after each shadow has been deleted.
            foreach (IDiskShadow shadow in _diskShadows.Values)
            {
                Logger.Debug($"Deleting shadow: {shadow.RemotePath} of Kind: {shadow.Kind}");
                Delete(shadow.LocalPath);
                Logger.Debug("Shadow deleted.");
            }

            _filter.StopFilter();
        }

        /// <inheritdoc/>
        public List<IDiskShadow> List()
        {
            return _diskShadows.Values.ToList();
        }

        #region Callbacks

        private void EnumerateDirectoryCallback(object sender, CBFilterAfterEnumerateDirectoryEventArgs args)
        {
            string dir = args.DirectoryName;
            string fileName = args.FileName;
            // The folder and file name arrive separately and are joined to match the dictionary's
            // full local path keys.
            string localPath = System.IO.Path.Combine(dir, fileName);

            _diskShadows.TryGetValue(localPath, out IDiskShadow shadow);
            if (shadow == null)
            {
                return;
            }

            Logger.Debug($"Enumerate directory for path: {localPath}. Size: {shadow.RemoteSize}");
            // Replaces the listed size with the remote size, so the stub looks as large as the
            // remote file in listings.
            args.Size = shadow.RemoteSize;
        }

        private void GetFileSizesCallback(object sender, CBFilterAfterGetFileSizesEventArgs args)
        {
            string path = args.FileName;

            Logger.Debug($"Got get sizes callback for file: {path}");

            _diskShadows.TryGetValue(path, out IDiskShadow shadow);
            if (shadow == null)
            {
                return;
            }

            Logger.Debug($"Setting EOF to be: {shadow.RemoteSize} for path: {shadow.LocalPath}");
            // Same override for size queries, which keeps end of file consistent with directory
            // listings.
            args.Size = shadow.RemoteSize;
        }

        private void ReadFileCallback(object sender, CBFilterBeforeReadFileEventArgs args)
        {
            string path = args.FileName;
            long offset = args.Position;
            int bufferLength = args.BufferLength;
            int length = args.BytesToRead;

            Logger.Debug($"Reading file: {path}. Offset: {offset}. Buffer Size: {bufferLength}. To Read: {length}.");

            _diskShadows.TryGetValue(path, out IDiskShadow shadow);
            if (shadow == null)
            {
                Logger.Debug($"No shadow for path: {path}");
                return;
            }

            // The callback is synchronous, so the filter's thread blocks on the asynchronous read.
            // Example: a request at offset 4096 for 512 bytes calls ReadAsync(4096, 512).
            Task<ShadowIoResults> readTask = shadow.ReadAsync(offset, (int)length);
            // Wait rethrows a faulted read as AggregateException. It is swallowed here so the
            // single check on readTask.Exception below handles it.
            try
            {
                readTask.Wait();
            }
            catch (AggregateException)
            {
                // Reported through readTask.Exception below.
            }

            // On a fault or a null result the method returns with ProcessRequest untouched,
            // leaving the request to the filter's default handling.
            if (readTask.Exception != null)
            {
                Logger.Error($"Exception on read request. Error: {readTask.Exception}");
                return;
            }

            if (readTask.Result == null)
            {
                Logger.Error($"No result from read operation. Error: {readTask.Exception}");
                return;
            }

            Logger.Debug($"Read operation complete. Result length: {readTask.Result?.ReadCount}.");

            // Copies ReadCount bytes of the result into the native request buffer, then clears
            // ProcessRequest to mark the read as handled here.
            Marshal.Copy(readTask.Result.Data, 0, args.Buffer, (int)readTask.Result.ReadCount);
            args.ProcessRequest = false;
        }

        private void WriteFileCallback(object sender, CBFilterBeforeWriteFileEventArgs args)
        {
            string path = args.FileName;
            long offset = args.Position;
            int bufferLength = args.BufferLength;
            int length = args.BytesToWrite;

            Logger.Debug($"Writing file: {path}. Offset: {offset}. Buffer Size: {bufferLength}. To Write: {length}.");

            // Writes are only logged; the arguments are left unchanged whether or not a shadow
            // matches.
            _diskShadows.TryGetValue(path, out IDiskShadow shadow);
            if (shadow == null)
            {
                Logger.Debug($"No shadow for path: {path}");
                return;
            }
        }

        #endregion
    }
}

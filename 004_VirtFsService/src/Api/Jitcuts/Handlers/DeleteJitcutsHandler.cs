/*
 * Handles DELETE /api/jitcuts. It looks up a registered JitCut by package path and removes each
 * not-yet-cleaned shortcut from the virtual file system, deleting that shortcut's cleanup
 * directories as it goes. In Appstream mode it then removes the applications recorded for that
 * JitCut. Finally it drops the JitCut from JitcutManager and returns it. A failed directory delete
 * is logged and the request carries on.
 */
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FastEndpoints;
using log4net;
using Newtonsoft.Json;
using VirtFsService.Api.Jitcuts.Util;
using VirtFsService.Appstream;
using VirtFsService.Configuration;
using VirtFsService.ErrorHandling;
using VirtFsService.Model;
using VirtFsService.VirtualFs;

namespace VirtFsService.Api.Jitcuts.Handlers
{
    public class DeleteJitcutsHandler : Endpoint<JitCut, JitCut>
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IAppstreamClient _appStreamClient;
        private readonly IConfigurationManager _configManager;
        private readonly IVirtualFsManager _fsManager;

        public DeleteJitcutsHandler(IConfigurationManager configManager, IVirtualFsManager fsManager, IAppstreamClient appStreamClient)
        {
            _configManager = configManager;
            _fsManager = fsManager;
            _appStreamClient = appStreamClient;
        }

        public override void Configure()
        {
            Delete("/api/jitcuts");
            Verbs(Http.DELETE);
            AllowAnonymous();
        }

        public override async Task HandleAsync(JitCut jcm, CancellationToken ct)
        {
            Logger.Debug("DELETE => /api/jitcuts. Jitcut: " + JsonConvert.SerializeObject(jcm));
            var result = JsonConvert.SerializeObject(jcm);
            Logger.Debug("DELETE => /api/jitcuts with model: " + result);

            // Checked before the lookup because JitcutManager reads a ConcurrentDictionary, which
            // throws on a null key; an empty path is rejected as well.
            if (string.IsNullOrEmpty(jcm.PackagePath))
                throw new VirtFsException("Please provide the 'PackagePath' in the JitCut model.");

            // The lookup ignores case, so "C:\Pkg\App.vhdx" finds an entry registered as
            // "c:\pkg\app.vhdx"; null means nothing is registered under that path.
            var jitcutToRemove = JitcutManager.TryGet(jcm.PackagePath);

            if (jitcutToRemove is null)
            {
                await SendErrorsAsync(404, ct);
                return;
            }
            
            Logger.Debug("Removing FS entries for shortcut file(s).");
            // Shortcuts with fewer cleanup directories go first, the same order the clean-request
            // endpoint uses; counts 2, 0, 1 are handled as 0, 1, 2, and OrderBy keeps tied
            // shortcuts in their original order.
            foreach (var shortcut in 
                     jitcutToRemove.Shortcuts.OrderBy(info => info.CleanupDirs.Count))
            {
                // Cleaned is set once a shortcut's entry and directories were removed, for example
                // by the clean-request endpoint, so that work is not repeated here.
                if (shortcut.Cleaned)
                {
                    Logger.Debug("Shorcut: " + shortcut.ShortcutLocation + " has already been cleaned up. Skipping.");
                    continue;
                }

                _fsManager.RemoveEntry(new VirtualFsEntry
                {
                    Path = shortcut.ShortcutLocation,
                });
                foreach (var directory in shortcut.CleanupDirs)
                {
                    try
                    {
                        Logger.Debug("Cleaning up directory: " + directory);
                        // Recursive, so the directory and everything below it is removed.
                        global::System.IO.Directory.Delete(directory, true);
                        Logger.Debug("Deleted directory: " + directory);
                    }
                    catch (global::System.Exception ex) when (ex is global::System.IO.IOException || ex is global::System.UnauthorizedAccessException)
                    {
                        // Only IO and access errors are caught; the loop goes on with the next
                        // directory.
                        Logger.Error($"Failed to delete created directory: {directory}. Error: {ex}");
                    }
                }
            }
            Logger.Debug("JITcut Fs entries removed. Cleaning up");
            if (_configManager.CurrentConfig.AppstreamMode)
            {
                Logger.Debug("Cleaning up JITCut shortcuts from Appstream.");
                // Read before TryRemove below, because TryRemove also discards the application
                // list stored under this JitCut's Id; an empty list means none were recorded.
                var applicationsAdded = JitcutManager.GetAddedApplications(jitcutToRemove.Id);
                if (applicationsAdded.Count == 0)
                {
                    Logger.Debug("No applications found to remove from Appstream.");
                }
                else
                {
                    Logger.Debug($"Removing: {applicationsAdded.Count} applications from Appstream.");
                    AppstreamManager.RemoveApps(_appStreamClient, jitcutToRemove.UserSid, applicationsAdded);
                }
            }
            
            var removed = jitcutToRemove;

            // The result is ignored; the response still carries the JitCut found above even if
            // another request removed it first.
            JitcutManager.TryRemove(jitcutToRemove.PackagePath);

            await SendOkAsync(removed, ct);
        }
    }
}

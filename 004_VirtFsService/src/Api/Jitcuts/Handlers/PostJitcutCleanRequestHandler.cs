using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FastEndpoints;
using Ninject.Extensions.Logging;
using Newtonsoft.Json;
using VirtFsService.Api.Jitcuts.Util;
using VirtFsService.Model;
using VirtFsService.VirtualFs;

namespace VirtFsService.Api.Jitcuts.Handlers
{
    /// <summary>
    /// Handles POST /api/jitcutcleanrequests. It removes a jitcut's shortcut entries and
    /// directories but keeps the jitcut registered, and marks each cleaned shortcut so a later
    /// delete skips it.
    /// </summary>
    public class PostJitcutCleanRequestHandler : Endpoint<JitCut>
    {
        private readonly ILogger _logger;
        private readonly IVirtualFsManager _fsManager;

        public PostJitcutCleanRequestHandler(ILogger logger, IVirtualFsManager fsManager)
        {
            _logger = logger;
            _fsManager = fsManager;
        }
        public override void Configure()
        {
            Post("/api/jitcutcleanrequests");
            Verbs(Http.POST);
            AllowAnonymous();
        }

        public override async Task HandleAsync(JitCut req, CancellationToken ct)
        {
            _logger.Debug("POST => /api/jitcutcleanrequests with model: " + JsonConvert.SerializeObject(req));
            // An unknown package path answers 404 with no body.
            var jcToClean = JitcutManager.TryGet(req.PackagePath);
            if (jcToClean is null)
            {
                _logger.Debug("Couldn't locate a JitCut matching package path: " + req.PackagePath + ".");
                await SendErrorsAsync(404, ct);
                return;
            }

            _logger.Debug("Cleaning up shortcuts for package: " + jcToClean.PackagePath);
            CleanShortcuts(_logger, _fsManager, jcToClean);
            _logger.Debug("Cleanup completed.");
            
            await SendOkAsync(ct);
        }
        
        private static void CleanShortcuts(ILogger logger, IVirtualFsManager fsManager, JitCut cut)
        {
            lock (fsManager) //we only clean up jitcuts shortcuts when a jitcut is removed.
                //given our server doesn't currently support asynchronous calls from the kernel,
                //this should be alright here. may need to change in the future.
            {
                //It's critical that we order by the number of cleanup dirs, since we attempt to delte them
                //in the order provided by DirTools.
                foreach (var shortCut in
                         cut.Shortcuts.OrderBy(info => info.CleanupDirs.Count))
                {
                    //don't delete the shortcut itself, if appropriate...
                    if (shortCut.NoCleanup)
                    {
                        logger.Debug("Shortcut: " + shortCut.ShortcutLocation +
                                          " is marked as NoCleanup. Not deleting shorcut file.");
                        continue;
                    }
                    //attempt to delete the shortcut
                    try
                    {
                        logger.Debug("Deleting JITCut LNK file: " + shortCut.ShortcutLocation);
                        fsManager.RemoveEntry(new VirtualFsEntry
                        {
                            Path = shortCut.ShortcutLocation
                        });

                        foreach (var dir in shortCut.CleanupDirs)
                        {
                            logger.Debug("Cleaning up shortcut parent directory: " + dir);
                            // Deletion is recursive. A directory that is already gone throws,
                            // which ends cleanup for this shortcut and leaves Cleaned false.
                            Directory.Delete(dir, true);
                        }

                        // Cleaned is set only after the entry and every directory were removed, so
                        // a partial failure lets a later delete retry this shortcut.
                        shortCut.Cleaned = true;
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged at debug level and the loop moves on, so the
                        // request still answers 200.
                        logger.Debug($"Failed to delete shortcut file. Error: {ex}");
                    }
                }
            }
        }
    }
}

/*
 * Finds the active CAP that owns a shortcut pointing at a process's binary. GetProcessCapInfo runs
 * on a pool task and resolves the change's FullPath with VirtualFsEntry.GetOriginalPath. It then
 * walks every CAP's LNK files, reading and caching any missing targets, and returns the first CAP
 * whose target equals the path, ignoring case. An empty path, no match or any exception yields
 * null.
 */
using log4net;
using System;
using System.Reflection;
using System.Threading.Tasks;
using VirtFsService.Api;
using VirtFsService.Model;
using VirtFsService.Util;

namespace VirtFsService.Notification
{
    public class ProcessChangeUtil
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static async Task<ActiveCapInfo> GetProcessCapInfo(ICapManager capManager, ProcessChange changeEvent)
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrEmpty(changeEvent.FullPath))
                    {
                        Logger.Error($"Empty full path for process: {changeEvent.Id}. Name: {changeEvent.Name}.");
                        return null;
                    }

                    //Note that unlike the processes iterated, we actually need the resolved path here, 
                    //...this logging is just to show that we have in fact resolved the path correctly.
                    var originalPath = VirtualFsEntry.GetOriginalPath(changeEvent.FullPath);
                    Logger.Info("Binary path resolved to: " + originalPath + ".");

                    Logger.Debug($"{capManager.CapList.Count} CAP files are present.");
                    var activeCaps = capManager.GetAllInfo();

                    // CAPs and their LNK files are searched in GetAllInfo's order, and the first
                    // match wins, so a target shared by two CAPs resolves to the earlier one.
                    foreach (var cap in activeCaps)
                    {
                        foreach (var lnk in cap.LnkFiles)
                        {
                            var lnkFile = lnk;
                            if (lnkFile == null)
                            {
                                Logger.Warn($"Lnk file is null.");
                                continue;
                            }

                            // Locking on capManager serializes LNK reads and Target writes across
                            // concurrent lookups. A target that can't be read is cached as
                            // "Unknown", so later calls skip the read for that LNK.
                            if (string.IsNullOrEmpty(lnk.Target))
                            {
                                //Only get the LnK data if we're not on the fastest possible route
                                lock (capManager)
                                {
                                    Logger.Debug("Getting LNK target for location: " + lnk.Location + ".");
                                    var lnkTargetData = LnkFile.GetLnkData(lnk.Location);
                                    if (lnkTargetData == null)
                                    {
                                        Logger.Warn("Unable to get LNK information.");
                                        lnk.Target = "Unknown";
                                        continue;
                                    }

                                    lnk.Target = lnkTargetData.Target;
                                }
                            }

                            //Case Insensitive
                            if (lnkFile.Target.Equals(originalPath, System.StringComparison.OrdinalIgnoreCase))
                            {
                                // Returning here ends the whole search, not just the inner loop.
                                // For example, a resolved path "C:\App\a.exe" matches a target
                                // "c:\app\A.EXE".
                                return cap;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error($"Error when trying to get cap info for: {changeEvent.FullPath}. Error: {e} - {e.StackTrace}");
                }

                return null;
            });
        }
    }
}

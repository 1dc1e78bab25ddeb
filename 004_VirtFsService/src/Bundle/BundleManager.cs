using System.Collections.Generic;
using Ninject.Extensions.Logging;
using VirtFsService.Common.BundleSupport;

namespace VirtFsService.Bundle
{
    /// <summary>
    /// No file of this version mounts a bundle (nothing hands the service one), so a user has none:
    /// there is no mount to delete and no bundle process to start.
    /// </summary>
    public class BundleManager : IBundleManager
    {
        private readonly ILogger _logger;

        public BundleManager(ILogger logger)
        {
            _logger = logger;
        }

        public List<BundleInfo> GetBundles(string userSid)
        {
            return new List<BundleInfo>();
        }

        public void DeleteMount(BundleInfo bundleInfo)
        {
            _logger.Debug("No bundle mount to delete.");
        }

        public void LaunchBundleProcesses(int sessionId, string userSid)
        {
            _logger.Debug($"No bundle processes to launch for user: {userSid} in session: {sessionId}.");
        }
    }
}

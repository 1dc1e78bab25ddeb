using System.Collections.Generic;
using VirtFsService.Common.BundleSupport;

namespace VirtFsService.Bundle
{
    /// <summary>
    /// The bundles mounted for a user, as the service's logon handling calls them.
    /// </summary>
    public interface IBundleManager
    {
        List<BundleInfo> GetBundles(string userSid);
        void DeleteMount(BundleInfo bundleInfo);
        void LaunchBundleProcesses(int sessionId, string userSid);
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppStream.ApplicationCatalogService.Model;

namespace VirtFsService.Appstream
{
    /// <summary>
    /// Publishes applications to the AppStream catalog of a user (by SID) and keeps the list of
    /// those it published.
    /// </summary>
    public interface IAppstreamClient
    {
        void AddApp(string appId, string userSid, string displayName, string launchPath, string launchParams,
            string workingDirectory, string iconData);

        Task<bool> AddApps(string userSid, List<Application> appList);

        /// <summary>
        /// The published applications, each with its user's SID.
        /// </summary>
        List<Tuple<string, Application>> GetCurrentApplications();

        void RemoveApp(string userSid, string appId);

        Task<bool> RemoveApps(string userSid, List<Application> appList);
    }
}

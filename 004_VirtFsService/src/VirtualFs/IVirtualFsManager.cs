using System.Collections.Generic;
using VirtFsService.Model;

namespace VirtFsService.VirtualFs
{
    /// <summary>
    /// The file-system manager as the service, the current-user manager and the handlers call it.
    /// </summary>
    public interface IVirtualFsManager
    {
        void HandleLogon(int sessionId);
        void RemoveAllowedSession(int sessionId);
        void DeleteReparseDirectory(string userSid, string profilePath);
        void Stop(bool waitForCompletion);
        IList<VirtualFsEntry> GetMicroIsolationEntries();
        void RemoveEntry(VirtualFsEntry entry);
        void HandleProfileItem(VirtualFsEntry item, string userName);
    }
}

using System.Collections.Generic;
using static VirtFsService.CapSupport.CapFileStream;
using VirtFsService.Common.VirtualReg;

namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// The registry manager as the service, the current-user manager and the handlers call it.
    /// </summary>
    public interface IVirtualRegManager
    {
        string CurrentUserSid { get; set; }
        void HandleLogon(int sessionId);
        void RemoveAllowedSession(int sessionId);
        void Stop(bool waitForCompletion);
        IList<VirtualRegKey> GetMicroIsolationEntries();
        void AddRegEntry(string capFilePath, RegistryEntry entry, int processId, int sessionId);
    }
}

using System.Collections.Generic;
using VirtFsService.Model;
using static VirtFsService.CapSupport.CapFileStream;

namespace VirtFsService.VirtualReg
{
    /// <summary>
    /// A cap's registry entries and profile items handed to the users already logged on.
    /// </summary>
    public interface ICurrentUserManager
    {
        void AddEntriesToExistingUsers(string capFilePath, IEnumerable<RegistryEntry> entries,
            List<VirtualFsEntry> profileItems, IEnumerable<string> excludedSids);
    }
}

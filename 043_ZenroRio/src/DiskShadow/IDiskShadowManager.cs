/*
 * Contract for adding shadows, deleting one by local path, and listing all.
 */
using System.Collections.Generic;

namespace ZenroRio.DiskShadow
{
    public interface IDiskShadowManager
    {
        bool Add(IDiskShadow shadow);
        bool Delete(string localPath);
        List<IDiskShadow> List();
    }
}

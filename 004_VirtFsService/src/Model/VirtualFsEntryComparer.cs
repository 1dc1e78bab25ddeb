/*
 * Counts two entry pairs as equal when their original paths match ignoring case; the keys are not
 * compared, and the constant hash leaves Equals to decide every match.
 */
namespace VirtFsService.Model;

public class VirtualFsEntryComparer : IEqualityComparer<KeyValuePair<string, VirtualFsEntry>>
{
    public bool Equals(KeyValuePair<string, VirtualFsEntry> x, KeyValuePair<string, VirtualFsEntry> y)
    {
        if (!VirtualFsEntry.GetOriginalPath(x.Value.Path).Equals(VirtualFsEntry.GetOriginalPath(y.Value.Path),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    public int GetHashCode(KeyValuePair<string, VirtualFsEntry> obj)
    {
        return 0;
    }
}

namespace VirtFsService.Util
{
    /// <summary>
    /// CapManager keeps one; nothing in this version calls a member of it.
    /// </summary>
    public class RecycleManager
    {
    }
}

using System.Collections.Concurrent;

namespace VirtFsService.Util
{
    /// <summary>
    /// One lock object per key, so work on one key waits only for work on the same key.
    /// </summary>
    public class SyncManager<T>
    {
        private readonly ConcurrentDictionary<T, object> _locks = new ConcurrentDictionary<T, object>();

        public object Lock(T key)
        {
            return _locks.GetOrAdd(key, _ => new object());
        }
    }
}

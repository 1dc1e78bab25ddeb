using System;
using System.Collections.Concurrent;

namespace VirtFsService.Caching
{
  /// <summary>
  /// Values kept for a number of seconds each.
  /// </summary>
  public interface ITimedMemoryCache
  {
    T Get<T>(string key);

    void Set(string key, object value, int seconds);
  }

  public class TimedMemoryCache : ITimedMemoryCache
  {
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _items =
      new ConcurrentDictionary<string, (object, DateTime)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The value, or default once it has expired or was never set.</summary>
    public T Get<T>(string key)
    {
      if (_items.TryGetValue(key, out var item))
      {
        if (item.ExpiresUtc > DateTime.UtcNow)
        {
          return (T)item.Value;
        }
        _items.TryRemove(key, out _);
      }
      return default;
    }

    public void Set(string key, object value, int seconds)
    {
      _items[key] = (value, DateTime.UtcNow.AddSeconds(seconds));
    }
  }
}

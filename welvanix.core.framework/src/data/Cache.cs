using System;
using System.Collections.Generic;

namespace welvanix.core.framework.data
{

  /// <summary>
  /// A thread safe cache which reloads an entry when it is older than the maximum entry age.
  /// </summary>
  /// <typeparam name="TKey">The key type.</typeparam>
  /// <typeparam name="TData">The cached data type.</typeparam>
  public sealed class Cache<TKey, TData>
  {
    /// <summary>
    /// Loader called on a miss or when an entry is older than maxEntryAge; it runs while the cache
    /// lock is held, so a slow loader blocks every other key.
    /// </summary>
    private readonly Func<TKey, TData> getData;
    private readonly TimeSpan maxEntryAge;
    private readonly int maxEntryCount;
    private readonly Dictionary<TKey, CacheEntry> entries = new Dictionary<TKey, CacheEntry>();

    /// <summary>
    /// Creates a new cache.
    /// </summary>
    /// <param name="getData">The function used to load the data of a key.</param>
    /// <param name="maxEntryAge">The age after which an entry is reloaded.</param>
    /// <param name="maxEntryCount">The entry count at which the cache is emptied before a new entry is added.</param>
    public Cache(Func<TKey, TData> getData, TimeSpan maxEntryAge, int maxEntryCount)
    {
      this.getData = getData;
      this.maxEntryAge = maxEntryAge;
      this.maxEntryCount = maxEntryCount;
    }

    /// <summary>
    /// Gets the data of a key. Throws the exception raised while loading the data.
    /// </summary>
    public TData this[TKey key]
    {
      get
      {
        lock (entries)
        {
          if (!entries.TryGetValue(key, out CacheEntry entry))
          {
            // Once the entry count reaches maxEntryCount, all entries are dropped, not just the
            // oldest. The dropped data is not disposed here, unlike Clear.
            if (entries.Count >= maxEntryCount)
            {
              entries.Clear();
            }
            // A new entry has WriteTime DateTime.MinValue, so its age always exceeds maxEntryAge
            // and updateEntry loads it on first use.
            entry = new CacheEntry();
            entries.Add(key, entry);
          }
          updateEntry(key, entry);
          // A failed load is cached like a result, so the same exception is rethrown until the
          // entry ages out and is reloaded.
          if (entry.GetException != null)
          {
            throw entry.GetException;
          }
          return entry.EntryData;
        }
      }
    }

    /// <summary>
    /// Disposes all cached data and removes all entries.
    /// </summary>
    public void Clear()
    {
      lock (entries)
      {
        foreach (CacheEntry entry in entries.Values)
        {
          (entry.EntryData as IDisposable)?.Dispose();
        }
        entries.Clear();
      }
    }

    private void updateEntry(TKey key, CacheEntry entry)
    {
      // With maxEntryAge of 5 minutes, an entry written at 10:00 is served until 10:05 and
      // reloaded on the first read after that.
      if (DateTime.UtcNow.Subtract(entry.WriteTime) <= maxEntryAge)
      {
        return;
      }
      try
      {
        // The old data is disposed before the reload. If getData throws, the entry holds
        // default(TData) rather than the disposed object.
        entry.GetException = null;
        (entry.EntryData as IDisposable)?.Dispose();
        entry.EntryData = getData(key);
      }
      catch (Exception exception)
      {
        entry.GetException = exception;
        entry.EntryData = default(TData);
      }
      // Failures also stamp the write time, so a failing key is retried at most once per
      // maxEntryAge.
      entry.WriteTime = DateTime.UtcNow;
    }

    private sealed class CacheEntry
    {
      public DateTime WriteTime { get; set; }
      public TData EntryData { get; set; }
      public Exception GetException { get; set; }
    }
  }

} // end of namespace

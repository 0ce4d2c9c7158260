/*
 * Memoizes configuration values by path in a ConcurrentDictionary, filling each missing path
 * through a caller-supplied getter.
 */
using System;
using System.Collections.Concurrent;

namespace welvanix.core.framework.services.configuration
{
    /// <threadsafety static="true" instance="true" />
    internal sealed class ConfigurationCache
    {
        public void Clear()
        {
            valueCache.Clear();
        }

        /// <summary>
        /// ConcurrentDictionary.GetOrAdd may run the getter more than once under contention but
        /// stores a single result. Any exception, including a failed cast of the cached object to
        /// T, returns the default without caching it.
        /// </summary>
        public T GetValue<T>(string valuePath, T defaultValue, Func<string, object> valueGetter)
        {
            try
            {
                // Entries are keyed by path alone, so requesting the same path as a different T
                // makes the cast fail and yields the default.
                return (T)valueCache.GetOrAdd(valuePath, valueGetter);
            }
            catch
            {
                return defaultValue;
            }
        }

        public T[] GetValues<T>(string valuePath, T[] defaultValue, Func<string, object> valueGetter)
        {
            try
            {
                return (T[])valueCache.GetOrAdd(valuePath, valueGetter);
            }
            catch
            {
                return defaultValue;
            }
        }

        private readonly ConcurrentDictionary<string, object> valueCache = new ConcurrentDictionary<string, object>();
    }
}

/*
 * Helpers for combining dictionaries, filling them from values, capping a concurrent cache and
 * keeping per-key running totals.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;


namespace welvanix.core.framework.extensions
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// Boolean merge where true wins. A true value always overwrites, but a false value is only
        /// written when the key is absent. For example, {x: true} merged with {x: false, y: false}
        /// gives {x: true, y: false}. Null addedValues returns result unchanged, even when result
        /// is null.
        /// </summary>
        public static Dictionary<string, bool>? Merge(this Dictionary<string, bool>? result, Dictionary<string, bool>? addedValues)
        {
            if (addedValues != null)
            {
                result ??= new Dictionary<string, bool>();
                foreach (var kvp in addedValues)
                {
                    if (kvp.Value || !result.ContainsKey(kvp.Key)) result[kvp.Key] = kvp.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Added values overwrite existing keys unless the predicate is given and returns false for
        /// (key, old value, new value). Keys that are absent are always added.
        /// </summary>
        public static Dictionary<TKey, TValue>? Merge<TKey, TValue>(this Dictionary<TKey, TValue>? result, IDictionary<TKey, TValue>? addedValues, Func<TKey, TValue, TValue, bool>? overwriteExistingPredicate = null)
        {
            if (addedValues != null)
            {
                result ??= new Dictionary<TKey, TValue>();
                foreach (var kvp in addedValues)
                {
                    if (result.TryGetValue(kvp.Key, out TValue? existingValue))
                    {
                        if (overwriteExistingPredicate != null ? !overwriteExistingPredicate(kvp.Key, existingValue, kvp.Value) : false) continue;
                    }
                    result[kvp.Key] = kvp.Value;
                }
            }
            return result;
        }

        public static void AddValues<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<TValue> values, Func<TValue, TKey> keyFactory)
        {
            // A later value whose key is already present replaces the earlier one.
            foreach (var value in values) dictionary[keyFactory(value)] = value;
        }

        /// <summary>
        /// Drops the whole cache once it holds more than maxSize entries. With maxSize 100, a count
        /// of 101 clears it.
        /// </summary>
        public static void ClearOversizedCache<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, int maxSize)
        {
            if (dictionary.Count > maxSize) dictionary.Clear();
        }

        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            // valueFactory runs only when the key is missing. Add is used afterwards, so it throws
            // if the key appears in between.
            if (!dictionary.TryGetValue(key, out TValue value))
            {
                value = valueFactory(key);
                dictionary.Add(key, value);
            }
            return value;
        }

        public static void AddKeyCounter(this IDictionary<int, long> dictionary, int key, long value)
        {
            // Locks on the dictionary instance itself. A missing key starts from 0, so the first
            // call stores value.
            lock (dictionary)
            {
                dictionary.TryGetValue(key, out long counter);
                counter += value;
                dictionary[key] = counter;
            }
        }
    }
}

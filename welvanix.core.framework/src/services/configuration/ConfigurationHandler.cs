/*
 * Holds a single merged JSON configuration tree and answers typed lookups by dotted or slashed
 * paths. Each loaded configuration text is merged over earlier ones, and every load clears the
 * value cache. Lookups return the caller's default on a missing path or a failed conversion. All
 * access to the tree and the cache happens under a lock on values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System;
using welvanix.core.framework.interfaces.configuration;

namespace welvanix.core.framework.services.configuration
{
    public sealed class ConfigurationHandler : IConfigurationHandler
    {
        /// <summary>
        /// Converted values keyed by path. This cache is only valid for the current tree and is
        /// cleared on every merge.
        /// </summary>
        private readonly ConfigurationCache configurationCache = new ConfigurationCache();
        /// <summary>
        /// The merged configuration, which is also the lock object for every read and write.
        /// </summary>
        private readonly JObject values = new JObject();

        public void LoadConfiguration(string configuration)
        {
            JObject config = null;
            try
            {
                // Invalid JSON, or JSON whose root is not an object, fails here and is only logged
                // to the console. The existing configuration is left untouched.
                config = (JObject)JsonConvert.DeserializeObject(configuration);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error while deserializing configuration {configuration}: {ex}");
            }
            if (config != null)
            {
                lock (values)
                {
                    // Arrays in the new text replace old arrays completely, and null values do not
                    // remove existing keys.
                    values.Merge(config, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Ignore });
                    configurationCache.Clear();
                }
            }
        }

        public string[] GetValuePathChildrenNames(string valuePath)
        {
            // Only object sections have children. Arrays, scalars and missing paths give an empty
            // array.
            lock (values) return (getValuePathToken(valuePath) as JObject)?.Properties().Select(p => p.Name).ToArray() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Clamps into [minValue, maxValue]. For example, with min 1 and max 10, a stored 0 gives 1
        /// and a stored 25 gives 10.
        /// </summary>
        public T GetValue<T>(string valuePath, T defaultValue, T minValue, T maxValue) where T : IComparable
        {
            var value = GetValue(valuePath, defaultValue);
            if (minValue.CompareTo(value) > 0) value = minValue;
            else if (value.CompareTo(maxValue) > 0) value = maxValue;
            return value;
        }

        public T[] GetValues<T>(string valuePath, T[] defaultValue)
        {
            lock (values)
            {
                // As in GetValue, a missing path yields the caller's own default and is not cached.
                JToken present;
                // Indexing into a scalar by name throws, so such paths are treated as missing.
                try { present = getValuePathToken(valuePath); } catch { present = null; }
                if (present == null) return defaultValue;
                return configurationCache.GetValues(valuePath, defaultValue, vp =>
              {
                  try
                  {
                      var jtoken = getValuePathToken(vp);
                      if (jtoken == null) return defaultValue;
                      try
                      {
                          // An array of scalars is converted item by item. Any other shape, or a
                          // conversion failure, falls back to a JSON round trip into T[].
                          return (from itemToken in (JArray)jtoken select itemToken.Value<T>()).ToArray();
                      }
                      catch
                      {
                          try
                          {
                              return JsonConvert.DeserializeObject<T[]>(JsonConvert.SerializeObject(jtoken));
                          }
                          catch
                          {
                              return defaultValue;
                          }
                      }
                  }
                  catch { return defaultValue; }
              });
            }
        }

        public string ConvertConfigurationToJson(string root = null)
        {
            try
            {
                // A null root means the whole tree. A missing path, or a failure, returns the text
                // "null".
                lock (values) return getValuePathToken(root ?? string.Empty)?.ToString() ?? "null";
            }
            catch
            {
                return "null";
            }
        }

        public T GetValue<T>(string valuePath, T defaultValue)
        {
            lock (values)
            {
                // A missing or null path yields the caller's own default and is not cached, since
                // another caller may pass a different default for the same path.
                JToken present;
                try { present = getValuePathToken(valuePath); } catch { present = null; }
                if (present == null || present.Type == JTokenType.Null) return defaultValue;
                return configurationCache.GetValue(valuePath, defaultValue, vp =>
              {
                  try
                  {
                      var jtoken = getValuePathToken(vp);
                      try
                      {
                          // JSON nulls give the default. If direct conversion throws, for example
                          // for an object section, the token is round-tripped through JSON text
                          // into T.
                          return jtoken != null && jtoken.Value<object>() != null ? jtoken.Value<T>() : defaultValue;
                      }
                      catch
                      {
                          try { return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(jtoken)); } catch { return defaultValue; }
                      }
                  }
                  catch { return defaultValue; }
              });
            }
        }

        public override string ToString()
        {
            // Serializes the whole merged tree, indented.
            lock (values) return JsonConvert.SerializeObject(values, Formatting.Indented);
        }

        private JToken getValuePathToken(string valuePath)
        {
            // Dots, slashes and backslashes all separate segments, and empty segments are dropped.
            // So "Logging/Level" and "Logging.Level" are the same path, and "" is the root.
            var parts = valuePath.Split('.', '/', '\\').Where(part => part.Length > 0).ToArray();
            var jtoken = (JToken)values;
            foreach (var part in parts)
            {
                // A missing property stops the walk with null. Indexing into a scalar throws
                // instead, and callers catch that.
                if ((jtoken = jtoken[part]) == null) return null;
            }
            return jtoken;
        }
    }
}

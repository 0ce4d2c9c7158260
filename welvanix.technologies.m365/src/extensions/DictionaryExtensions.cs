namespace welvanix.technologies.m365.extensions;

public static class DictionaryExtensions
{
    /// <summary>
    /// Add the value at the key in dictionary if it does not exist, otherwise append the value at the end of the string array of the key. And then do a distinct on the array.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    public static void AddValueDistinct(this Dictionary<string, string[]> dictionary, string key, string value)
    {
        if (!dictionary.ContainsKey(key))
        {
            dictionary.Add(key, Array.Empty<string>());
        }

        // Keeps insertion order and drops duplicates. For example, ["a"] plus "a" stays ["a"], and
        // ["a"] plus "b" gives ["a","b"]. The whole array is rebuilt on each call.
        dictionary[key] = dictionary[key].Concat(new[] { value }).Distinct().ToArray();
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.localization
{

  /// <summary>
  /// Represents the data of a language string.
  /// </summary>
  [PocoClass]
  [Serializable]
  [DataContract]
  public sealed class LanguageStringData
  {
    /// <summary>
    /// The internal id of the string. This could be used for localization.
    /// </summary>
    [DataMember] public Int32 Id { get; set; } = 0;

    private Dictionary<string, string> strings = null;
    /// <summary>
    /// The strings by language.
    /// </summary>
    [DataMember] public Dictionary<string, string> Strings
    {
      get => strings;
      set
      {
        if (value == null)
        {
          strings = null;
          return;
        }
        // Keys become case-insensitive and normalized. "EN-us" becomes "en-US" and "zh-hans-cn"
        // becomes "zh-Hans-CN". Keys with four or more parts are kept as given.
        strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> pair in value)
        {
          // RemoveEmptyEntries drops empty parts, so "en--US" is treated as "en-US".
          string[] splitted = pair.Key.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
          string newKey = pair.Key;
          switch (splitted.Length)
          {
            case 1: newKey = splitted[0].ToLower(); break;
            case 2: newKey = splitted[0].ToLower() + "-" + splitted[1].ToUpper(); break;
            case 3: newKey = splitted[0].ToLower() + "-" + splitted[1].Substring(0, 1).ToUpper() + (splitted[1].Length > 1 ? splitted[1].Substring(1) : string.Empty) + "-" + splitted[2].ToUpper(); break;
          }
          // Add throws on keys that normalize to the same value, for example "en-us" and "EN-US"
          // in one input.
          strings.Add(newKey, pair.Value);
        }
      }
    }

    /// <summary>
    /// Parameters for formatted strings (Used if <see cref="Id"/> is &gt; 0).
    /// </summary>
    [DataMember] public object[] Parameters { get; set; } = null;
  }

} // end of namespace

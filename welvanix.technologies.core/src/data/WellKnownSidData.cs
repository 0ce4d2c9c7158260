/*
 * Describes a well-known SID pattern with a localized name, a global flag and an object type. The
 * pattern is compiled into a regex once, in the constructor.
 */
using welvanix.core.framework.data.localization;
using System.Text.RegularExpressions;

namespace welvanix.technologies.core.data
{
    public sealed class WellKnownSidData
    {
        public string Pattern { get; }
        public bool IsGlobal { get; }
        public int ObjectType { get; }
        public Regex Regex { get; }
        public LanguageStringData Name { get; }

        public WellKnownSidData(string pattern, bool isGlobal, int objectType, LanguageStringData name)
        {
            Pattern = pattern;
            // The pattern is used as regex syntax, not escaped. It is anchored so it must match
            // the whole string, ignoring case. An invalid pattern makes the constructor throw
            // ArgumentException.
            Regex = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
            IsGlobal = isGlobal;
            ObjectType = objectType;
            Name = name;
        }
    }
}

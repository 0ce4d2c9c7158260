/*
 * Maps keywords to numeric weights for one language. The dictionary starts empty and uses default
 * case-sensitive string keys.
 */
using System.Collections.Generic;

namespace welvanix.technologies.core.data
{
    public sealed class KeywordExtractionData
    {
        public string Language { get; set; }
        public Dictionary<string, double> KeywordWeights { get; set; } = new Dictionary<string, double>();
    }
}

/*
 * Holds one localized name and value row of a configuration summary.
 */
using welvanix.core.framework.data.localization;

namespace welvanix.core.configuration.data
{
    public sealed class SummaryData
    {
        public LanguageStringData Name { get; set; }

        public LanguageStringData Value { get; set; }
    }
}

/*
 * Counts how often one result code occurred, with the localized message for that code.
 */
using welvanix.core.framework.data.localization;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModificationResultCodeStatisticData
    {
        public int ResultCode { get; set; }
        public LanguageStringData ResultMessage { get; set; }
        public int ResultCount { get; set; }
    }
}

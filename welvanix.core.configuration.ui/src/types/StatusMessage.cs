/*
 * Immutable pair of an integer health severity and a localizable message.
 * HealthSeverityToImageSourceConverter gives distinct icons only to severities 0, 1 and 2.
 */
using welvanix.core.framework.data.localization;

namespace welvanix.core.configuration.ui.types
{
    public sealed class StatusMessage
    {
        public StatusMessage(int healthSeverity, LanguageStringData message)
        {
            HealthSeverity = healthSeverity;
            Message = message;
        }

        public int HealthSeverity { get; }

        public LanguageStringData Message { get; }
    }
}

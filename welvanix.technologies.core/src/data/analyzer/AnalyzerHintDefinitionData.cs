/*
 * A numeric hint id with its explanations as localized strings.
 */
using welvanix.core.framework.data.localization;

namespace welvanix.technologies.core.data.analyzer
{
    public sealed class AnalyzerHintDefinitionData
    {
        public int Id { get; set; }
        public LanguageStringData[] Explanations { get; set; }
    }
}

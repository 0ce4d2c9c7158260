/*
 * An analyzer's information, the technology and resource object type ids it applies to, a
 * condition string and its hints.
 */
namespace welvanix.technologies.core.data.analyzer
{
    public sealed class AnalyzerDefinitionData
    {
        public AnalyzerInformationData Information { get; set; }
        public int[] TechnologyIds { get; set; }
        public int[] ResourceObjectTypes { get; set; }
        public string Condition { get; set; }
        public AnalyzerHintDefinitionData[] Hints { get; set; }
    }
}

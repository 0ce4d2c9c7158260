/*
 * Analyzer settings adding one boolean flag and a maximum inheritance level.
 */
namespace welvanix.technologies.core.data.analyzer
{
    public sealed class BrokenAccessControlListInheritanceAnalyzerConfigurationData : AnalyzerConfigurationData
    {
        public bool FindOnly100PercentIdentical { get; set; }
        public int MaxBrokenInheritanceLevel { get; set; }
    }
}

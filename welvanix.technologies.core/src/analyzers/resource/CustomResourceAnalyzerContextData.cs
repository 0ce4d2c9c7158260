/*
 * Holds the per-analysis state for the custom resource analyzer: the processor that evaluates each
 * resource.
 */
namespace welvanix.technologies.core.analyzers.resource
{
    public sealed class CustomResourceAnalyzerContextData
    {
        public ResourceAnalyzerProcessor ResourceAnalyzerProcessor { get; set; }
    }
}

using welvanix.core.framework.interfaces.services;
namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// This interface represents an analyzer.
    /// </summary>
    public interface IAnalyzer
    {
        /// <summary>
        /// Gets the unique identifier of the analyzer.
        /// </summary>
        string AnalyzerId { get; }
    }
}

using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// A service for analyzing text values.
    /// </summary>
    public interface ITextAnalysis : IFeature
    {
        /// <summary>
        /// Gets the estimated language of the specified text.
        /// </summary>
        /// <param name="text">The text to estimate the language for.</param>
        /// <returns>The estimated language.</returns>
        string EstimateLanguage(string text);

        /// <summary>
        /// Executes rapid automatic keyword extraction algorithm for keyword extraction from a single document without using a specific domain. It also estimates the language of the text.
        /// </summary>
        /// <param name="text">The text to use as the document.</param>
        /// <returns>Extracted keywords</returns>
        KeywordExtractionData ExecuteRapidAutomaticKeywordExtraction(string text);

        /// <summary>
        /// Executes rapid automatic keyword extraction algorithm for keyword extraction from a single document without using a specific domain. It automatically filters out given language's stop words.
        /// </summary>
        /// <param name="language">The language of the text</param>
        /// <param name="text">The text to use as the document</param>
        /// <returns>Extracted keywords</returns>
        KeywordExtractionData ExecuteRapidAutomaticKeywordExtraction(string language, string text);
    }
}

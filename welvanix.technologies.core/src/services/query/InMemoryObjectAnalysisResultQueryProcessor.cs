/*
 * Exposes one ResourceAnalysisResultData to the generic in-memory query processor. ResourceUri
 * reads Uri, and AnalysisAnalyzerId yields every analyzer key of the result. Query values pass
 * through as text, and unknown names yield null.
 */
using welvanix.core.framework.data.query;
using welvanix.technologies.core.data.analyzer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.core.services.query
{
    /// <summary>
    /// Defines a query processor for memory object analysis result lists.
    /// </summary>
    public sealed class InMemoryObjectAnalysisResultQueryProcessor : InMemoryQueryProcessor<ResourceAnalysisResultData>
    {
        #region Fields
        /// <summary>
        /// AnalysisAnalyzerId gives an array instead of a single value, built anew from the
        /// AnalyzerResults keys on each call. A result with two analyzer entries yields a
        /// two-element array, and a result with none yields an empty array.
        /// </summary>
        private static readonly Dictionary<string, Func<ResourceAnalysisResultData, object>> FieldExtractors = new Dictionary<string, Func<ResourceAnalysisResultData, object>>()
            {
                { "AnalysisAnalyzerId", result => result.AnalyzerResults.Keys.ToArray() },
                { "ResourceUri", result => result.Uri }
            };
        /// <summary>
        /// Both converters are identity functions, so query text is used as given.
        /// </summary>
        private static readonly Dictionary<string, Func<string, object>> ValueConverters = new Dictionary<string, Func<string, object>>()
            {
                { "AnalysisAnalyzerId", v => v },
                { "ResourceUri", v => v }
            };
        /// <summary>
        /// The analysis result is queried for the life of this processor.
        /// </summary>
        private readonly ResourceAnalysisResultData resourceAnalysisResult;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryObjectAnalysisResultQueryProcessor"/> class.
        /// </summary>
        /// <param name="resourceAnalysisResult">The object analysis result.</param>
        public InMemoryObjectAnalysisResultQueryProcessor(ResourceAnalysisResultData resourceAnalysisResult)
        {
            this.resourceAnalysisResult = resourceAnalysisResult;
        }
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override ResourceAnalysisResultData GetQueryObject()
        {
            return this.resourceAnalysisResult;
        }

        /// <inheritdoc/>
        protected override Func<ResourceAnalysisResultData, object> GetFieldExtractor(string fieldName)
        {
            // Returns null for names missing from FieldExtractors.
            return FieldExtractors.TryGetValue(fieldName, out var extractor) ? extractor : null;
        }
        
        /// <inheritdoc/>
        protected override Func<string, object> GetValueConverter(string fieldName)
        {
            // Returns null for names missing from ValueConverters.
            return ValueConverters.TryGetValue(fieldName, out var converter) ? converter : null;
        }
        #endregion
    }
}

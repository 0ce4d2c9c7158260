/*
 * Exposes one ModifyActionData to the generic in-memory query processor with two fields.
 * AnalysisAnalyzerId reads SourceAnalyzer and ResourceUri reads ChangedObjectUri. Both converters
 * return the query text unchanged, and unknown names yield null.
 */
using welvanix.core.framework.data.query;
using welvanix.technologies.core.data.modification;
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.services.query
{
    /// <summary>
    /// Defines a query processor for memory modify result lists.
    /// </summary>
    public sealed class InMemoryModifyActionQueryProcessor : InMemoryQueryProcessor<ModifyActionData>
    {
        #region Fields
        /// <summary>
        /// Field names here differ from the property names, so queries written against
        /// AnalysisAnalyzerId and ResourceUri resolve to SourceAnalyzer and ChangedObjectUri.
        /// </summary>
        private static readonly Dictionary<string, Func<ModifyActionData, object>> FieldExtractors = new Dictionary<string, Func<ModifyActionData, object>>()
            {
                { "AnalysisAnalyzerId", result => result.SourceAnalyzer },
                { "ResourceUri", result => result.ChangedObjectUri }
            };
        /// <summary>
        /// Both converters are identity functions, so query text is compared with the extracted
        /// value as given.
        /// </summary>
        private static readonly Dictionary<string, Func<string, object>> ValueConverters = new Dictionary<string, Func<string, object>>()
            {
                { "AnalysisAnalyzerId", v => v },
                { "ResourceUri", v => v }
            };
        /// <summary>
        /// The action is queried for the life of this processor.
        /// </summary>
        private readonly ModifyActionData modifyAction;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryModifyActionQueryProcessor"/> class.
        /// </summary>
        /// <param name="modifyAction">The modify action.</param>
        public InMemoryModifyActionQueryProcessor(ModifyActionData modifyAction)
        {
            this.modifyAction = modifyAction;
        }
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override ModifyActionData GetQueryObject()
        {
            return this.modifyAction;
        }

        /// <inheritdoc/>
        protected override Func<ModifyActionData, object> GetFieldExtractor(string fieldName)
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

/*
 * Exposes one ModifyDocumentationData to the generic in-memory query processor with two queryable
 * fields: ModificationId and ResourceUri. The base takes the object from GetQueryObject and
 * resolves extractors and converters by name from the static tables. Names missing from the tables
 * yield null.
 */
using welvanix.core.framework.data.query;
using welvanix.technologies.core.data.modification;
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.services.query
{
    /// <summary>
    /// Defines a query processor for <see cref="ModifyDocumentationData"/>.
    /// </summary>
    public sealed class InMemoryDocumentationQueryProcessor : InMemoryQueryProcessor<ModifyDocumentationData>
    {
        #region Fields
        /// <summary>
        /// ResourceUri is read through ModifyResult.ObjectUri, so ModifyResult must be set whenever
        /// this field is queried, or a NullReferenceException follows.
        /// </summary>
        private static readonly Dictionary<string, Func<ModifyDocumentationData, object>> FieldExtractors = new Dictionary<string, Func<ModifyDocumentationData, object>>()
            {
                { nameof(ModifyDocumentationData.ModificationId), md => md.ModificationId },
                { "ResourceUri", md => md.ModifyResult.ObjectUri }
            };
        /// <summary>
        /// ModificationId text is parsed with int.Parse, so "7" becomes 7, and non-numeric or
        /// out-of-range text throws. ResourceUri text passes through unchanged and is compared as a
        /// string.
        /// </summary>
        private static readonly Dictionary<string, Func<string, object>> ValueConverters = new Dictionary<string, Func<string, object>>()
            {
                { nameof(ModifyDocumentationData.ModificationId), v => int.Parse(v) },
                { "ResourceUri", v => v }
            };
        /// <summary>
        /// The data object is queried for the life of this processor.
        /// </summary>
        private readonly ModifyDocumentationData modifyDocumentation;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryDocumentationQueryProcessor"/> class.
        /// </summary>
        /// <param name="modifyDocumentation">The documentation data.</param>
        public InMemoryDocumentationQueryProcessor(ModifyDocumentationData modifyDocumentation)
        {
            this.modifyDocumentation = modifyDocumentation;
        }
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override ModifyDocumentationData GetQueryObject()
        {
            return this.modifyDocumentation;
        }

        /// <inheritdoc/>
        protected override Func<ModifyDocumentationData, object> GetFieldExtractor(string fieldName)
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

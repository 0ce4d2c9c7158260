/*
 * Exposes one indexed resource entry to the generic in-memory query processor. ResourceAclId is
 * the only field, and it is extracted as the text form of AclId. Every query value passes through
 * as text, so matching compares strings. Object-type queries always resolve to false.
 */
using welvanix.core.framework.data.query;
using System;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.services.query
{
    /// <summary>
    /// Defines a query processor for object scan results.
    /// </summary>
    public sealed class InMemoryIndexedResourceQueryProcessor : InMemoryQueryProcessor<ResourceCollectionData.IndexedResourceData>
    {
        #region Fields
        /// <summary>
        /// The entry is queried for the life of this processor.
        /// </summary>
        private readonly ResourceCollectionData.IndexedResourceData indexedResourceData;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryIndexedResourceQueryProcessor"/> class.
        /// </summary>
        /// <param name="indexedResourceData">The indexed resource data.</param>
        public InMemoryIndexedResourceQueryProcessor(ResourceCollectionData.IndexedResourceData indexedResourceData)
        {
            this.indexedResourceData = indexedResourceData;
        }
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override ResourceCollectionData.IndexedResourceData GetQueryObject()
        {
            return this.indexedResourceData;
        }

        /// <inheritdoc/>
        protected override Func<ResourceCollectionData.IndexedResourceData, object> GetFieldExtractor(string fieldName)
        {
            if (fieldName == "ResourceAclId")
            {
                // AclId is turned into a string so it matches the unconverted query text: AclId 15
                // gives "15", which equals query text "15".
                return (osr) => osr.AclId.ToString();
            }
            // Any other field name yields null.
            return null;
        }

        /// <inheritdoc/>
        protected override Func<string, object> GetValueConverter(string fieldName)
        {
            // The identity converter is returned for every name, including names that have no
            // extractor.
            return (v) => v;
        }

        /// <inheritdoc/>
        protected override IQueryResult CreateObjectTypeQueryResult(QueryData query)
        {
            // The query is ignored and the result is always false.
            return new InMemoryQueryResult() { Result = false };
        }
        #endregion
    }
}

using welvanix.core.framework.data.io;
using welvanix.core.framework.data.query;
using System;

namespace welvanix.technologies.core.services.query
{
    /// <summary>
    /// Defines a query processor for indexed access control lists.
    /// </summary>
    public sealed class InMemoryIndexedAccessControlListQueryProcessor : InMemoryQueryProcessor<int>
    {
        #region Fields
        /// <summary>
        /// The list data is stored but never read. Queries see only the id.
        /// </summary>
        private readonly AccessControlListData accessControlList;
        private readonly int aclId;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryIndexedAccessControlListQueryProcessor"/> class.
        /// </summary>
        /// <param name="aclId">The access control list id.</param>
        /// <param name="accessControlList">The access control list data.</param>
        public InMemoryIndexedAccessControlListQueryProcessor(int aclId, AccessControlListData accessControlList)
        {
            this.aclId = aclId;
            this.accessControlList = accessControlList;
        }
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override int GetQueryObject()
        {
            return this.aclId;
        }

        /// <inheritdoc/>
        protected override Func<int, object> GetFieldExtractor(string fieldName)
        {
            // ResourceAclId is compared as a string. The id is turned into text, and every query
            // value is passed through unchanged.
            if (fieldName == "ResourceAclId")
            {
                return (id) => id.ToString();
            }
            return null;
        }

        /// <inheritdoc/>
        protected override Func<string, object> GetValueConverter(string fieldName)
        {
            return (v) => v;
        }

        /// <inheritdoc/>
        protected override IQueryResult CreateObjectTypeQueryResult(QueryData query)
        {
            // Object type queries never match this processor.
            return new InMemoryQueryResult() { Result = false };
        }
        #endregion
    }
}

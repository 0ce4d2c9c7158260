/*
 * Exposes one CommentData to the generic in-memory query processor. The base asks for the object,
 * then for a field extractor and a value converter by field name, and this class answers from two
 * static tables keyed by field name. CommentId is the only queryable field, and unknown names get
 * null from both lookups.
 */
using welvanix.technologies.core.data;
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.services.query
{
    /// <summary>
    /// Defines a query processor for memory comment lists.
    /// </summary>
    public sealed class InMemoryCommentQueryProcessor : InMemoryQueryProcessor<CommentData>
    {
        #region Fields
        /// <summary>
        /// The extractor returns CommentId boxed as object for the base to compare.
        /// </summary>
        private static readonly Dictionary<string, Func<CommentData, object>> FieldExtractors = new Dictionary<string, Func<CommentData, object>>()
            {
                { nameof(CommentData.CommentId), d => d.CommentId }
            };
        /// <summary>
        /// Query text is parsed as long so it compares as a number with CommentId: "42" becomes
        /// 42L. Text such as "12a" makes long.Parse throw FormatException, and out-of-range digits
        /// throw OverflowException.
        /// </summary>
        private static readonly Dictionary<string, Func<string, object>> ValueConverters = new Dictionary<string, Func<string, object>>()
            {
                { nameof(CommentData.CommentId), v => long.Parse(v) }
            };
        private readonly CommentData comment;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="InMemoryCommentQueryProcessor"/> class.
        /// </summary>
        /// <param name="comment">The comment data.</param>
        public InMemoryCommentQueryProcessor(CommentData comment)
        {
            this.comment = comment;
        }
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override CommentData GetQueryObject()
        {
            return this.comment;
        }

        /// <inheritdoc/>
        protected override Func<CommentData, object> GetFieldExtractor(string fieldName)
        {
            // Any name other than CommentId, for example "ResourceUri", yields null.
            return FieldExtractors.TryGetValue(fieldName, out var extractor) ? extractor : null;
        }
        
        /// <inheritdoc/>
        protected override Func<string, object> GetValueConverter(string fieldName)
        {
            return ValueConverters.TryGetValue(fieldName, out var converter) ? converter : null;
        }
        #endregion
    }
}

/*
 * Reads documentation data: single comments by a long id, the comment id tied to an int
 * modification id, query results for user comments and modify documentation, and execution
 * statistics per modification. Query methods take a StorageQueryData and a Guid query id and
 * return only a bool. The ExpressionStandardVariable attribute gives the interface a fixed
 * variable name, and it is also a statistics source.
 */
namespace welvanix.technologies.core.interfaces.documentation
{
    using System;
    using welvanix.core.framework.attributes;
    using welvanix.core.framework.data.query;
    using welvanix.core.framework.interfaces.services;
    using welvanix.core.framework.interfaces.statistics;
    using welvanix.technologies.core.data;
    using welvanix.technologies.core.data.modification;

    [ExpressionStandardVariable("services.storages.Documentation")]
    public interface IDocumentationReadStorage : IFeature, IStatisticsSource
    {
        //Read
        public CommentData ReadComment(long commentId);

        public long GetModificationCommentId(int modificationId);

        public bool QueryUserComments(StorageQueryData queryData, Guid queryId);

        public bool QueryModifyDocumentations(StorageQueryData queryData, Guid queryId);

        public ModificationStatisticData GetModificationExecutionStatistic(int modificationId);
    }
}

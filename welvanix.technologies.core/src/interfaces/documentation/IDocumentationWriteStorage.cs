/*
 * Writes documentation data. WriteUserComment returns a long comment id, which
 * WriteModifyDocumentation takes with the agent host, execution time and results, so the comment
 * is written first. Result statistics are updated per finished modification, and a modification's
 * results can be deleted.
 */
namespace welvanix.technologies.core.interfaces.documentation
{
    using System;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data;
    using welvanix.technologies.core.data.modification;

    public interface IDocumentationWriteStorage : IFeature
    {
        //Write
        public long WriteUserComment(int userId, int commentMediaType, string userComment, DateTime commentTime);

        public void WriteModifyDocumentation(long userCommentId, string agentHost, DateTime executionTime, ModifyResultData[] modifyResults, bool saveModificationDetails = true);

        public void UpdateModifyResultStatistics(int finishedModificationId);

        public void DeleteModificationModifyResults(int modificationId);
    }
}

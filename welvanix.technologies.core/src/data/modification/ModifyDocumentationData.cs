/*
 * Records one modify action together with its result, its modification id, a comment id, the agent
 * host and the execution time.
 */
using System;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModifyDocumentationData
    {
        public int ModificationId { get; set; }
        public ModifyActionData ModifyAction { get; set; }
        public ModifyResultData ModifyResult { get; set; }
        public long UserCommentId { get; set; }
        public string AgentHost { get; set; }
        public DateTime ExecutionTime { get; set; }
    }
}

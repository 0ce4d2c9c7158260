/*
 * Output of a modify task: result lists keyed by modify action id, plus a user comment id.
 */
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModifyTaskResult
    {
        public Dictionary<Guid, ModifyResultData[]> ModifyActionResults { get; set; }
        public long UserCommentId { get; set; }
    }
}

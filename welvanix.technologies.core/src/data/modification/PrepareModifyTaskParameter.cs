/*
 * Input for preparing a modification: its id, the user, the pipeline and task ids, a comment, and
 * whether to save modification details.
 */
using System;

namespace welvanix.technologies.core.data.modification
{
    public sealed class PrepareModifyTaskParameter
    {
        public int ModificationId { get; set; }
        public int UserId { get; set; }
        public Guid PipelineId { get; set; }
        public string PipelineTaskId { get; set; }
        public string ModificationComment { get; set; }
        public bool SaveModificationDetails { get; set; }
    }
}

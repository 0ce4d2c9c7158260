/*
 * Describes one modification as plain data: mode, state and result as ints, the user and their
 * comment with its id, related analysis and scan ids, create and start times, and the execution
 * context and pipeline ids.
 */
using System;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModificationInformationData
    {
        public int ModificationId { get; set; }
        public int ModificationMode { get; set; }
        public int State { get; set; }
        public int Result { get; set; }
        public int UserId { get; set; }
        public string UserComment { get; set; }
        public long UserCommentId { get; set; }
        public int[] AnalysisIds { get; set; }
        public int[] ScanIds { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime StartTime { get; set; }
        public Guid ExecutionContextId { get; set; }
        public Guid AnalysisPipelineId { get; set; }
    }
}

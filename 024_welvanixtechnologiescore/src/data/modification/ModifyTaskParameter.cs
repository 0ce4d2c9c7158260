using System;

namespace welvanix.technologies.core.data.modification
{
    public sealed class ModifyTaskParameter
    {
        public int ModificationId { get; set; }
        public int TotalModifyActionCount { get; set; }
        public int TotalProblemCount { get; set; }
        public int UserCommentId { get; set; }
        public int[] AnalysisIds { get; set; }
        public Guid ModifyActionSequenceId { get; set; }
        public Guid PipelineId { get; set; }
        public string PipelineTaskId { get; set; }
        public string ModificationProgressVariableName { get; set; }
        public bool SaveModificationDetails { get; set; }
        public ModifyActionVariablesData[] ModifyActionsVariables { get; set; }
    }
}

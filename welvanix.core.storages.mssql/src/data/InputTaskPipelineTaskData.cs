/*
 * Carries one pipeline task's fields: string parent and task ids, name, description, hidden flag,
 * integer ratio and state, and string configuration, variable expressions and start and finish log
 * messages.
 */
namespace welvanix.core.storages.mssql.data
{
    public sealed class InputTaskPipelineTaskData
    {
        public string ParentTaskId { get; set; }
        public string TaskId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsHidden { get; set; }
        public int Ratio { get; set; }
        public int State { get; set; }
        public string Configuration { get; set; }
        /// <summary>
        /// Finished task ids arrive together as one string, not a collection.
        /// </summary>
        public string FinishedTaskIds { get; set; }
        public string VariableCalculationExpressions { get; set; }
        public string StartLogMessage { get; set; }
        public string FinishLogMessage { get; set; }
    }
}

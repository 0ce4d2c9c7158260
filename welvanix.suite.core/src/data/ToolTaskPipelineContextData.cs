using System.Collections.Generic;
using welvanix.core.framework.data.tasks;

namespace welvanix.suite.core.data
{
    /// <summary>
    /// This class defines the POCO type used to identify the context of a tool task pipeline.
    /// </summary>
    public sealed class ToolTaskPipelineContextData
    {
        /// <summary>
        /// Gets or sets the tool task pipeline defined tasks.
        /// </summary>
        public TaskPipelineDefinitionData TaskPipelineDefinition { get; set; }

        /// <summary>
        /// Gets or sets the tool task pipeline initial predefined input variables.
        /// </summary>
        public Dictionary<string, object> InputVariables { get; set; }
    }
}

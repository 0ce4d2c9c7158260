/*
 * Input of one modify task: the modification and action sequence to run, counts, pipeline ids and
 * the variables of each action. In JSON the variables travel as a private dictionary under the
 * public name, and code reads them through a computed array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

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

        /// <summary>The variables of each modify action, by its id, as the modification manager writes them.</summary>
        [JsonProperty(nameof(ModifyActionsVariables))]
        private Dictionary<Guid, Dictionary<string, string>> modifyActionsVariables { get; set; }

        /// <summary>
        /// Each read builds a new array, with one item per action id and one single-value
        /// PropertyData per variable; for example {id: {"a": "1"}} gives one item with Name "a" and
        /// Values ["1"]. A null dictionary yields null, not an empty array.
        /// </summary>
        [JsonIgnore]
        public ModifyActionVariablesData[] ModifyActionsVariables => modifyActionsVariables?.Select(action => new ModifyActionVariablesData
            { ModifyActionId = action.Key, VariableValues = action.Value.Select(variable => new PropertyData { Name = variable.Key, Values = new[] { variable.Value } }).ToArray() }).ToArray();
    }
}

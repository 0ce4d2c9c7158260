/*
 * Resolves variables in a task pipeline definition. Each task that has a configuration is passed,
 * in array order, to ResolveTaskPipelineTaskVariables with the same serializer, evaluator,
 * variables, functions and finished task ids.
 */
using System.Collections.Generic;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace welvanix.core.framework.extensions
{
    public static partial class TaskPipelineDefinitionExtension
    {
        public static void ResolveTaskPipelineVariables(this TaskPipelineDefinitionData taskPipelineDefinition,
            IObjectSerializer objectSerializer, IExpressionEvaluator expressionEvaluator,
            ExpressionVariableData[] variables, Dictionary<string, System.Func<IExpressionEvaluationEnvironment, object[], object>> functions,
            string[] finishedTaskIds)
        {
            // A null or empty task list leaves the definition untouched.
            if (taskPipelineDefinition.Tasks?.Length > 0)
            {
                foreach (var task in taskPipelineDefinition.Tasks)
                {
                    // Tasks without a configuration are skipped. Nothing on them is resolved.
                    if (task.Configuration != null)
                    {
                        ResolveTaskPipelineTaskVariables(task, objectSerializer, expressionEvaluator, variables, functions, finishedTaskIds, false);
                    }
                }
            }
        }
    }
}

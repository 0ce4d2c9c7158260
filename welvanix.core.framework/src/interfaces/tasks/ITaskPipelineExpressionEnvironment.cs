/*
 * Supplies, for a pipeline definition, named expression functions and variables. Each function
 * takes an evaluation environment and an argument array and returns an object.
 */
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.expressions;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskPipelineExpressionEnvironment
   {
      Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> GetFunctions(TaskPipelineDefinitionData taskPipelineDefinition);
      ExpressionVariableData[] GetVariables(TaskPipelineDefinitionData taskPipelineDefinition);
   }
}

/*
 * Base for services that supply functions and variables to task pipeline expressions for a given
 * pipeline definition. Subclasses implement GetFunctions and GetVariables, and the base only
 * registers the instance with the injected registry when the service reaches its Register step.
 */
using System;

using System.Collections.Generic;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;


using welvanix.core.framework.data.configuration;

using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.tasks;

using welvanix.core.framework.interfaces.expressions;

using welvanix.core.framework.interfaces.tasks;

namespace welvanix.core.framework.services.tasks.taskPipeline
{
    /// <summary>
    /// Base class for task pipeline expression evironment services..
    /// </summary>
    public abstract class TaskPipelineExpressionEnvironmentService: Service, ITaskPipelineExpressionEnvironment
    {
        /// <summary>
        /// Marked for injection at RunLevel.Register, the level whose Register override below uses
        /// it.
        /// </summary>
        [InjectedService(RunLevel.Register)]
        private ITaskPipelineExpressionEnvironmentRegistry registry;

        /// <see cref="ITaskPipelineExpressionEnvironment.GetFunctions"/>
        public abstract Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> GetFunctions(TaskPipelineDefinitionData taskPipelineDefinition);

        /// <see cref="ITaskPipelineExpressionEnvironment.GetVariables"/>
        public abstract ExpressionVariableData[] GetVariables(TaskPipelineDefinitionData taskPipelineDefinition);

        /// <see cref="Service.Register"/>
        protected override void Register()
        {
            base.Register();

            // Runs after the base Register; an environment appears in the registry's results only
            // once this step has run.
            registry.Register(this);
        }
    }
}

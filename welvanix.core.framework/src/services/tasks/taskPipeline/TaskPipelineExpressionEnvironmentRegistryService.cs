/*
 * Collects expression environments in registration order and hands them out as an array. Services
 * derived from TaskPipelineExpressionEnvironmentService add themselves here during their Register
 * step.
 */
using System.Collections.Generic;

using welvanix.core.framework.interfaces.services;

using welvanix.core.framework.interfaces.tasks;

namespace welvanix.core.framework.services.tasks.taskPipeline
{
    /// <summary>
    /// Task pipeline expression environment registry
    /// </summary>
    public sealed class TaskPipelineExpressionEnvironmentRegistryService : Service, ITaskPipelineExpressionEnvironmentRegistry, IFeature
    {
        /// <summary>
        /// A plain list with no duplicate check, so registering the same environment twice lists it
        /// twice.
        /// </summary>
        private readonly List<ITaskPipelineExpressionEnvironment> taskPipelineExpressionEnvironments = new List<ITaskPipelineExpressionEnvironment>();

        /// <see cref="ITaskPipelineExpressionEnvironmentRegistry.Register"/>
        public void Register(ITaskPipelineExpressionEnvironment taskPipelineExpressionEnvironment)
        {
            taskPipelineExpressionEnvironments.Add(taskPipelineExpressionEnvironment);
        }

        /// <see cref="ITaskPipelineExpressionEnvironmentRegistry.GetTaskPipelineExpressionEnvironments"/>
        public ITaskPipelineExpressionEnvironment[] GetTaskPipelineExpressionEnvironments()
        {
            // Returns a copy, so changing the returned array does not change the registry.
            return taskPipelineExpressionEnvironments.ToArray();
        }
    }
}

/*
 * Collects pipeline expression environments and returns the registered ones as an array.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskPipelineExpressionEnvironmentRegistry : IFeature
   {
      void Register(ITaskPipelineExpressionEnvironment taskPipelineExpressionEnvironment);

      ITaskPipelineExpressionEnvironment[] GetTaskPipelineExpressionEnvironments();
   }
}

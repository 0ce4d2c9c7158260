/*
 * Registers an executor under a task type id and returns the executor for an id.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskExecutorRegistry : IFeature
   {
      void RegisterTaskExecutor(string taskTypeId, ITaskExecutor taskExecutor);
      ITaskExecutor GetTaskExecutor(string taskTypeId);
   }
}

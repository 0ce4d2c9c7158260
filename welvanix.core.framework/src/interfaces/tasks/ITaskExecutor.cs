/*
 * Executes tasks of one task type id, receiving the configuration, a result object and three
 * ManualResetEvents named for context cancellation, loss of alive status and task engine
 * termination.
 */
using welvanix.core.framework.data.tasks;
using System.Threading;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskExecutor
   {
      string TaskTypeId { get; }
      void ExecuteTask(TaskConfigurationData taskConfiguration, TaskResultData taskResult, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent);
   }
}

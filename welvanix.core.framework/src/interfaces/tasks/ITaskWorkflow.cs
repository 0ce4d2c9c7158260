/*
 * Given a ServiceManager, a task configuration and its result, returns child tasks and next tasks
 * as configuration arrays.
 */
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskWorkflow
   {
      TaskConfigurationData[] GetChildTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, TaskResultData taskResult);
      TaskConfigurationData[] GetNextTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, TaskResultData taskResult);
   }
}

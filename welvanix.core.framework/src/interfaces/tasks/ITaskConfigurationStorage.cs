/*
 * Persists task configurations. GetTasks filters by optional id, state, site and context arrays,
 * all null by default, and can keep only root tasks. GetNextTasksAndMarkAsExecuting fetches up to
 * maxNextTasksCount tasks for an organization and site, MarkTasksAsAlive takes ids and returns an
 * id array, and FinishTask records a result.
 */
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskConfigurationStorage : IFeature
   {
      TaskConfigurationData[] GetTasks(long[] taskIds = null, int[] taskStates = null, int[] siteIds = null, Guid[] contextIds = null, bool onlyRootTasks = false);
      TaskConfigurationData[] GetNextTasksAndMarkAsExecuting(int organizationId, int siteId, int maxNextTasksCount);
      long[] MarkTasksAsAlive(long[] taskIds);
      void FinishTask(TaskConfigurationData taskConfiguration, TaskResultData taskResultData);
      void SaveNewTasks(TaskConfigurationData[] taskConfigurations);
      void UpdateTask(TaskConfigurationData taskConfiguration);
      void DeleteWaitingRootTasks(Guid contextId);
      void DeleteActiveContextTasks(Guid contextId);

      TaskConfigurationData[] GetChildTaskConfigurations(long taskId);
   }
}

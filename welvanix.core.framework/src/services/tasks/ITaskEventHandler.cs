/*
 * Handles task lifecycle events, each given the task's TaskConfigurationData. NextTaskEventHandler
 * is settable and of the same type, so handlers can be linked one after another. TaskTypeId names
 * the task type a handler serves.
 */
using welvanix.core.framework.data.tasks;

namespace welvanix.core.framework.services.tasks
{
	public interface ITaskEventHandler
	{
		#region properties
		ITaskEventHandler NextTaskEventHandler { get; set; }
		string TaskTypeId { get; }
		#endregion

		#region methods
		void OnTaskSaving(TaskConfigurationData taskConfiguration);
		void OnTaskExecuting(TaskConfigurationData taskConfiguration);
		void OnTaskPaused(TaskConfigurationData taskConfiguration);
		void OnTaskRescheduled(TaskConfigurationData taskConfiguration);
		void OnTaskSucceeded(TaskConfigurationData taskConfiguration);
		void OnTaskFailed(TaskConfigurationData taskConfiguration);
		/// <summary>
		/// This is the only event that also receives a state, as an int taskState.
		/// </summary>
		void OnTaskDeleted(TaskConfigurationData taskConfiguration, int taskState);
		#endregion
	}
}

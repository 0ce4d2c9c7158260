/*
 * Message names for task engine and task events, under the welvanix.tasks. prefix.
 */
namespace welvanix.core.framework.services.tasks
{
	public static class TaskNotifyMessages
	{
		#region attributes
		public const string TaskEngineStarted = "welvanix.tasks.taskEngineStarted";
		/// <summary>
		/// TaskEngineStop is a prefix of TaskEngineStopped, so only an exact comparison tells the
		/// two apart.
		/// </summary>
		public const string TaskEngineStop = "welvanix.tasks.taskEngineStop";
		public const string TaskEngineStopped = "welvanix.tasks.taskEngineStopped";
		public const string TaskAgentConfigurationChanged = "welvanix.tasks.taskAgentConfigurationChanged";
		public const string TasksWaiting = "welvanix.tasks.tasksWaiting";
		public const string TaskContextCanceled = "welvanix.tasks.taskContextCanceled";
		#endregion
	}
}

/*
 * Names of the storage services for task configurations, task agents and task pipelines. They
 * share the welvanix.services.tasks.storage. prefix.
 */
namespace welvanix.core.framework.services.tasks
{
	public static class TasksServiceNames
	{
		#region attributes
		public const string TaskConfigurationStorageServiceName = "welvanix.services.tasks.storage.configuration";
		public const string TaskAgentStorageServiceName = "welvanix.services.tasks.storage.taskAgent";
		public const string TaskPipelineStorageServiceName = "welvanix.services.tasks.storage.taskPipeline";
		#endregion
	}
}

/*
 * Message names for task pipeline events, from scheduling to deletion, under the
 * welvanix.taskPipelines. prefix.
 */
namespace welvanix.core.framework.services.tasks
{
	public static class TaskPipelineNotifyMessages
	{
		#region attributes
		public const string TaskPipelineScheduled = "welvanix.taskPipelines.taskPipelineScheduled";
		public const string TaskPipelineStarted = "welvanix.taskPipelines.taskPipelineStarted";
		/// <summary>
		/// A status change is its own message, separate from start and finish.
		/// </summary>
		public const string TaskPipelineStatusChanged = "welvanix.taskPipelines.taskPipelineStatusChanged";
		public const string TaskPipelineFinished = "welvanix.taskPipelines.taskPipelineFinished";
		public const string TaskPipelineDeleted = "welvanix.taskPipelines.taskPipelineDeleted";
		#endregion
	}
}

/*
 * A single message name, sent when a task schedule changes.
 */
namespace welvanix.core.framework.services.tasks
{
	public static class TaskScheduleNotifyMessages
	{
		#region attributes
		public const string TaskScheduleChanged = "welvanix.taskSchedules.taskScheduleChanged";
		#endregion
	}
}

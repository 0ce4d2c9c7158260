/*
 * Message names for report creation and deletion, under the welvanix.reports. prefix.
 */
namespace welvanix.core.framework.services.tasks
{
	public static class ReportNotifyMessages
	{
		#region attributes
		public const string ReportCreated = "welvanix.reports.reportsCreated";
		public const string ReportDeleted = "welvanix.reports.reportsDeleted";
		#endregion
	}
}

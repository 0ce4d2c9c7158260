/*
 * Holds one log record: its time, message id, host, process, thread, app domain, service manager,
 * account, run level, source, level and message text.
 */
using System;

namespace welvanix.core.framework.data.logging
{
	/// <summary>
	/// The class is not sealed, so other types can derive from it.
	/// </summary>
	public class LogEntryData
	{
		public DateTime Time { get; set; }

		public long MessageId { get; set; }

		public string HostName { get; set; }

		public string ProcessName { get; set; }

		public int ProcessId { get; set; }

		public int ThreadId { get; set; }

		public int AppDomainId { get; set; }

		public int ServiceManagerId { get; set; }

		public string AccountName { get; set; }

		public int RunLevel { get; set; }

		public string Source { get; set; }

		public int LogLevel { get; set; }

		public string Message { get; set; }
	}
}

/*
 * Records one script run: a Guid id, script id and version, start time, duration, host, user,
 * environment, output and error lines, native error code, exit code and a result string.
 */
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.data.scripting
{
	public sealed class ScriptExecutionResultData
	{
		public Guid Id { get; set; }

		public string ScriptId { get; set; }

		public int Version { get; set; }

		public DateTime StartTime { get; set; }

		public TimeSpan ExecutionTime { get; set; }

		public string Host { get; set; }

		public string User { get; set; }

		public Dictionary<string, object> ExecutionEnvironment { get; set; }

		public string[] Output { get; set; }

		public string[] ErrorOutput { get; set; }

		public int NativeErrorCode { get; set; }

		public int ExitCode { get; set; }

		public string Result { get; set; }
	}
}

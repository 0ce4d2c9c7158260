/*
 * Parameter for a script task: the execution request, whether to delete the script afterwards, and
 * a task schedule. The class implements ITaskScheduleSeries.
 */
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.storage;
using welvanix.core.framework.interfaces.tasks;

namespace welvanix.core.framework.data.scripting
{
	public sealed class ScriptExecutionTaskParameter : ITaskScheduleSeries
	{
		public ScriptExecutionData ScriptExecution { get; set; }

		public bool DeleteScriptAfterExecution { get; set; }

		public TaskScheduleData TaskSchedule { get; set; }
	}
}

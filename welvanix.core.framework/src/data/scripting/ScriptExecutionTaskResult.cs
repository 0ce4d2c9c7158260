/*
 * Wraps the result of one script execution as a task result.
 */
namespace welvanix.core.framework.data.scripting
{
	public sealed class ScriptExecutionTaskResult
	{
		public ScriptExecutionResultData ScriptExecutionResult { get; set; }
	}
}

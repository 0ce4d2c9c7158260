/*
 * Declares the script execution task workflow by closing TaskWorkflowBase over its parameter and
 * result types, adding no members.
 */
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.services.tasks.taskScheduler;

namespace welvanix.core.framework.services.scripting
{
    public sealed class ScriptExecutionTaskWorkflow : TaskWorkflowBase<ScriptExecutionTaskParameter,
        ScriptExecutionTaskResult>
    {
    }
}

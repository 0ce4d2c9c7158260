using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.modification;

namespace welvanix.technologies.core.tasks.modification
{
    /// <summary>
    /// Workflow of a manage task.
    /// </summary>
    public sealed class ManageTaskWorkflow : TaskWorkflowBase<welvanix.technologies.core.data.modification.ManageTaskParameter, welvanix.technologies.core.data.modification.ManageTaskResult>
    {
    }
}

/*
 * Declares a sealed workflow typed on ModifyTaskParameter and ModifyTaskResult, adding nothing
 * beyond what TaskWorkflowBase supplies.
 */
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;

namespace welvanix.technologies.core.tasks.modification
{
    public sealed class ExecuteModificationTaskWorkflow : TaskWorkflowBase<ModifyTaskParameter, ModifyTaskResult>
    {
        /// <summary>
        /// The empty public constructor lets it be created without arguments; all other behaviour
        /// is inherited.
        /// </summary>
        public ExecuteModificationTaskWorkflow() { }
    }
}

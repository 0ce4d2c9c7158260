/*
 * Declares a sealed workflow typed on PrepareModifyTaskParameter but sharing ModifyTaskResult with
 * the other modification workflows.
 */
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;

namespace welvanix.technologies.core.tasks.modification
{
    public sealed class PrepareModificationTaskWorkflow : TaskWorkflowBase<PrepareModifyTaskParameter, ModifyTaskResult>
    {
        /// <summary>
        /// The empty public constructor lets it be created without arguments; all other behaviour
        /// is inherited.
        /// </summary>
        public PrepareModificationTaskWorkflow() { }
    }
}

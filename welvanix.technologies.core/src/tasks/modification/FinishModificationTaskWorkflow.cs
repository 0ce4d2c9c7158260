/*
 * Declares a sealed workflow typed on ModifyTaskParameter and ModifyTaskResult, with no members
 * beyond its base class.
 */
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;

namespace welvanix.technologies.core.tasks.modification
{
    public sealed class FinishModificationTaskWorkflow : TaskWorkflowBase<ModifyTaskParameter, ModifyTaskResult>
    {
        /// <summary>
        /// The empty constructor lets it be created without arguments, so the base class does all
        /// the work.
        /// </summary>
        public FinishModificationTaskWorkflow() { }
    }
}

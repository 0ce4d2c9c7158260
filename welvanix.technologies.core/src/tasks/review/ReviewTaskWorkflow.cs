using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data.review;
using welvanix.technologies.core.interfaces.modification;

namespace welvanix.technologies.core.tasks.review
{
    /// <summary>
    /// Workflow of a review task.
    /// </summary>
    public sealed class ReviewTaskWorkflow : TaskWorkflowBase<ReviewTaskParameter, ReviewTaskResult>
    {
    }
}

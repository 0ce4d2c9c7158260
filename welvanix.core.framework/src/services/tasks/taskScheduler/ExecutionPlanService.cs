/*
 * Collects scheduler guards and allows the next tasks for a site only when every registered guard
 * agrees.
 */
using welvanix.core.framework.interfaces.tasks;
using System.Collections.Generic;

namespace welvanix.core.framework.services.tasks.taskScheduler
{
    public sealed class ExecutionPlanService : Service, IExecutionPlan
    {
        private readonly List<ITaskSchedulerGuard> guards = new List<ITaskSchedulerGuard>();

        public bool AllowNextTasks(int siteId)
        {
            // TrueForAll stops at the first guard that returns false, and it returns true when no
            // guard is registered.
            return guards.TrueForAll(guard => guard.AllowNextTasks(siteId));
        }

        public void RegisterGuard(ITaskSchedulerGuard guard)
        {
            guards.Add(guard);
        }
    }
}

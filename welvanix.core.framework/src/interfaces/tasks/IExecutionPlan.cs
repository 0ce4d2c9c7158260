/*
 * Decides per site whether next tasks are allowed, and accepts registered scheduler guards.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface IExecutionPlan : IFeature
   {
      bool AllowNextTasks(int siteId);

      void RegisterGuard(ITaskSchedulerGuard guard);
   }
}

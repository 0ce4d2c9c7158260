/*
 * Answers per site whether next tasks are allowed; instances are what IExecutionPlan.RegisterGuard
 * takes.
 */
namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskSchedulerGuard
   {
      bool AllowNextTasks(int siteId);
   }
}

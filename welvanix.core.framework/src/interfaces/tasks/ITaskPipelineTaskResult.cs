/*
 * Exposes a task's result execution state as a read-only int.
 */
namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskPipelineTaskResult
   {
      int TaskResultExecutionState { get; }
   }
}

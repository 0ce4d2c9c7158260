/*
 * Marks objects holding a readable and writable TaskScheduleData.
 */
using welvanix.core.framework.data.tasks;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskScheduleSeries
   {
      TaskScheduleData TaskSchedule { get; set; }
   }
}

/*
 * Holds read-write running totals of succeeded and failed counts as longs.
 */
namespace welvanix.core.framework.interfaces.statistics
{
   public interface IStatisticTotalCounters
   {
      long TotalSucceededCounter { get; set; }
      long TotalFailedCounter { get; set; }
   }
}

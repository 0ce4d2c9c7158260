/*
 * Returns StatisticsData for a statistics query.
 */
using welvanix.core.framework.data.statistics;

namespace welvanix.core.framework.interfaces.statistics
{
   public interface IStatisticsSource
   {
      StatisticsData GetStatistics(QueryStatisticsData queryStatistics);
   }
}

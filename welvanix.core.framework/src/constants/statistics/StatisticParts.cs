/*
 * Bit flags that select parts of statistics; each part is one bit, so parts combine by OR, and
 * Nothing (0) selects none.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.statistics
{
    [PocoClass]
    public static class StatisticParts
    {
        public const int Nothing = 0;

        public const int ClaimStatistics = 0b1;
        public const int ResultCodeCounters = 0b10;
        public const int RiskCategoryCounters = 0b100;
        public const int IntervalStatistics = 0b1000;
        public const int AnalyzerStatistics = 0b1_0000;
        public const int SummarizedStatistics = 0b10_0000;
        /// <summary>
        /// OR of bits 0 through 5 gives 0b11_1111 = 63; a new part is not included in AllStatistics
        /// unless it is added to this expression.
        /// </summary>
        public const int AllStatistics = ClaimStatistics | ResultCodeCounters | RiskCategoryCounters | IntervalStatistics | AnalyzerStatistics | SummarizedStatistics;
    }
}

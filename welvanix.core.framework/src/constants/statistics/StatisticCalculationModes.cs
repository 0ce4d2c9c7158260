/*
 * Ways of combining statistic values: keep the newest value or add the values up.
 */
namespace welvanix.core.framework.constants.statistics
{
    public enum StatisticCalculationModes
    {
        /// <summary>
        /// No member is 0, so default(StatisticCalculationModes) matches neither mode.
        /// </summary>
        Newest = 1,
        Sum = 2,
    }
}

/*
 * Integer ids for how often a schedule repeats. The values are not ordered by frequency: Hourly
 * (6) and EveryMinute (7) come after Yearly (4) and Continuously (5).
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.tasks
{
    [PocoClass]
    public static class TaskScheduleFrequencies
    {
        public const int Never = 0;
        public const int Daily = 1;
        public const int Weekly = 2;
        public const int Monthly = 3;
        public const int Yearly = 4;
        public const int Continuously = 5;
        public const int Hourly = 6;
        public const int EveryMinute = 7;
    }
}

/*
 * How a monthly schedule picks its day: by date within the month (0) or by weekday (1).
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.tasks
{
    [PocoClass]
    public static class TaskScheduleDayOfMonthModes
    {
        public const int DayOfMonth = 0;
        public const int DayOfWeek = 1;
    }
}

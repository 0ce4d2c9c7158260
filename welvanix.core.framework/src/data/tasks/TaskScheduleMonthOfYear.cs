/*
 * Month numbers for schedules, counted from 0: January is 0 and December is 11. DateTime.Month
 * runs from 1 to 12, so converting from it means subtracting 1.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{
    [PocoClass]
    public static class TaskScheduleMonthOfYear
    {
        public const int January = 0;
        public const int February = 1;
        public const int March = 2;
        public const int April = 3;
        public const int May = 4;
        public const int June = 5;
        public const int July = 6;
        public const int August = 7;
        public const int September = 8;
        public const int October = 9;
        public const int November = 10;
        /// <summary>
        /// December is 11, one less than its DateTime.Month value of 12.
        /// </summary>
        public const int December = 11;
    }
}

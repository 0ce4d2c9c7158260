/*
 * Weekday numbers for schedules, Monday 1 to Saturday 6 and Sunday 0. This matches the values of
 * .NET's DayOfWeek enum.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{
    [PocoClass]
    public static class TaskScheduleDayOfWeek
    {
        public const int Monday = 1;
        public const int Tuesday = 2;
        public const int Wednesday = 3;
        public const int Thursday = 4;
        public const int Friday = 5;
        public const int Saturday = 6;
        /// <summary>
        /// Sunday is listed last but has the value 0.
        /// </summary>
        public const int Sunday = 0;
    }
}

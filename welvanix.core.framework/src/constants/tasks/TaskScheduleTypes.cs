/*
 * Two schedule kinds, Planned as 1 and Calculated as 2; no kind has the value 0.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.tasks
{
    [PocoClass]
    public static class TaskScheduleTypes
    {
        public const int Planned = 1;
        public const int Calculated = 2;
    }
}

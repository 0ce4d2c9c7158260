/*
 * Task lifecycle states: 0 for unknown, 1–3 for waiting, executing or paused, and 4–6 for
 * succeeded, failed or deleted.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.tasks
{
    [PocoClass]
    public static class TaskStates
    {
        public const int Unknown = 0;
        public const int Waiting = 1;
        public const int Executing = 2;
        public const int Paused = 3;
        public const int Succeeded = 4;
        public const int Failed = 5;
        public const int Deleted = 6;
    }
}

/*
 * States of a task execution: Waiting, Executing, then Succeeded or Failed. TaskStates numbers
 * these same states differently.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.tasks
{
    [PocoClass]
    public static class ExecutionStates
    {
        public const int Waiting = 0;
        public const int Executing = 1;
        public const int Succeeded = 2;
        public const int Failed = 3;
    }
}

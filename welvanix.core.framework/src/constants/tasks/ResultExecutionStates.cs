/*
 * Result states of a finished execution, in steps of 100 from plain success at 100 to success with
 * fatal errors at 400, with 0 for unknown.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.tasks
{
    [PocoClass]
    public static class ResultExecutionStates
    {
        public const int Unknown = 0;
        /// <summary>
        /// The values rise with the severity named, so the largest of several results is the most
        /// severe one.
        /// </summary>
        public const int Succeeded = 100;
        public const int SucceededWithWarnings = 200;
        public const int SucceededWithErrors = 300;
        public const int SucceededWithFatalErrors = 400;
    }
}

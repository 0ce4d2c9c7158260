/*
 * Bit flags for the stages at which a message can notify; as powers of two they combine by OR.
 */
namespace welvanix.core.framework.constants.netMQ
{
    public static class NotifyFlags
    {
        public const int None = 0;
        public const int Published = 1;
        public const int Delivered = 2;
        public const int Processed = 4;
        /// <summary>
        /// All is 1 | 2 | 4 = 7, so every single flag is set in it.
        /// </summary>
        public const int All = Published | Delivered | Processed;
    }
}

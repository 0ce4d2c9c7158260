/*
 * Integer codes for the outcome of a published message: 0 and 1 are success stages, and 10 or
 * higher means the message was not delivered.
 */
namespace welvanix.core.framework.constants.netMQ
{
    public static class PublishNotifyCodes
    {
        public const int MessageDelivered = 0;
        public const int MessageProcessed = 1;
        public const int MessageNotDeliveredNotConnected = 10;
        public const int MessageNotDeliveredTimeout = 11;
        public const int MessageNotDeliveredExchangeOrQueueDoesNotExist = 12;
        /// <summary>
        /// Code 31 is outside the 10–12 block used by the other not-delivered codes.
        /// </summary>
        public const int MessageNotDeliveredNoQueueBound = 31;
    }
}

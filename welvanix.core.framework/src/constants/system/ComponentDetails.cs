/*
 * Numeric ids for detail values reported by system components, grouped by hundreds: 100s broker,
 * 200s database, 300s task engine and 400s web API.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.system
{
    [PocoClass]
    public static class ComponentDetails
    {
        public const int BrokerOpenConnectionCount = 100;

        public const int BrokerExchangeCount = 101;

        public const int BrokerQueueCount = 102;

        public const int BrokerPublishedMessageCount = 103;

        public const int BrokerProcessedMessageCount = 104;

        /// <summary>
        /// The rates 105 and 106 follow the counts 103 and 104 that they correspond to.
        /// </summary>
        public const int BrokerPublishedMessagesPerSecond = 105;

        public const int BrokerProcessedMessagesPerSecond = 106;

        /// <summary>
        /// Database ids start at 200; integer division by 100 gives the group, for example 203 /
        /// 100 = 2.
        /// </summary>
        public const int DataBaseOpenConnectionCount = 200;

        public const int DataBaseFinishedCommandCount = 201;

        public const int DataBaseActiveCommandCount = 202;

        public const int DataBaseFinishedCommandsPerSecondCount = 203;

        public const int DataBaseDataSize = 204;

        public const int DataBaseLogSize = 205;

        public const int DataBaseFreeDiskSpacePercentage = 206;

        public const int DataBaseConnectionInfo = 207;
 
        /// <summary>
        /// Task engine ids start at 300 and run to 304.
        /// </summary>
        public const int TaskEngineExecutedTaskCount = 300;

        public const int TaskEngineWaitingTaskCount = 301;

        public const int TaskEngineExecutedTasksPerSecondCount = 302;

        public const int TaskEngineExecutingSecondCount = 303;

        public const int TaskEngineLoad = 304;

        /// <summary>
        /// Web API ids: 400–401 are totals, 402–405 are per-interval values, and 406 counts pending
        /// calls.
        /// </summary>
        public const int WebApiTotalExecutedCallCount = 400;

        public const int WebApiTotalCallDuration = 401;

        public const int WebApiIntervalExecutedCallCount = 402;

        public const int WebApiIntervalCallDuration = 403;

        public const int WebApiIntervalExecutedCallPerSecond = 404;

        public const int WebApiIntervalExecutionLoad = 405;

        public const int WebApiPendingCallCount = 406;
    }
}

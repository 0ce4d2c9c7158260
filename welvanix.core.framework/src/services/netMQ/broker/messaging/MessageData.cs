/*
 * Carries one published message: its sender and the sender's message id, send time, routing key,
 * payload, notify flags, and a receiver count that Exchange raises to the number of target queues.
 */
namespace welvanix.core.framework.services.netMQ.broker.messaging
{
    using System;
    using Newtonsoft.Json;
    using interfaces;

    public sealed class MessageData
    {
        #region Properties
        /// <summary>
        /// Excluded from Newtonsoft.Json serialization; the other properties are serialized.
        /// </summary>
        [JsonIgnore] public INetMQBrokerClient SendingClient            { get; set; }
        public long                            SendingClientMessageId   { get; set; }
        public DateTime                        SendTime                 { get; set; }
        public int                             QueueReceiverCount       { get; set; }
        public int                             NotifyFlags              { get; set; }
        public string                          Key                      { get; set; }
        public byte[]                          Data                     { get; set; }
        #endregion
    }
}

/*
 * Holds one broker client together with its timeout moment and the Worker it was created with;
 * Timeout has a public setter, so it can be changed after construction.
 */
using System;
using welvanix.core.framework.services.netMQ.broker.interfaces;

namespace welvanix.core.framework.services.netMQ.broker
{
    internal sealed class Connection
    {
        private readonly Worker worker;

        public INetMQBrokerClient Client { get; }
        public DateTime Timeout { get; set; }

        public Connection(INetMQBrokerClient client, DateTime timeout, Worker worker)
        {
            Client = client;
            Timeout = timeout;
            this.worker = worker;
        }
    }
}

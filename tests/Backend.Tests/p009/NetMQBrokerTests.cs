/*
 * Exercises the message broker through an in-process client and through a client on a loopback TCP
 * connection: a published message reaches a bound queue's subscriber, a wrong password is refused,
 * a message to an exchange with no bound queue is reported as not delivered, exclusive and shared
 * subscriptions of one queue exclude each other, and two senders whose first messages share a
 * client message id still reach two subscribers. Messages arrive on callbacks, so the tests hand
 * them to blocking collections and wait up to 10 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using welvanix.core.framework.constants.netMQ;
using welvanix.core.framework.data.netMQ;
using welvanix.core.framework.interfaces.netMQ;
using welvanix.core.framework.services.netMQ.broker;
using welvanix.core.framework.services.netMQ.broker.clients;
using welvanix.core.framework.services.netMQ.clients;
using welvanix.core.framework.services.netMQ.procedureCalls;
using Xunit;

namespace Backend.Tests.p009
{
    public class NetMQBrokerTests
    {
        /// <summary>
        /// Logs in as the default user of the default tenant; only the password can be changed, to
        /// test a rejected login.
        /// </summary>
        private static NetMQConnectionConfigurationData login(string password = NetMQDefaults.DefaultUserPassword) => new NetMQConnectionConfigurationData
            { Tenant = NetMQDefaults.DefaultTenantName, UserName = NetMQDefaults.DefaultUserName, Password = password, ClientName = "test" };

        /// <summary>
        /// Binds queue "q" to exchange "x" by the given routing key, publishes "hello" under that
        /// key and expects the subscriber to see "key:hello".
        /// </summary>
        private static void publishAndReceive(INetMQ netMQ, string routingKey = "k")
        {
            netMQ.Connect(login());
            netMQ.CreateExchange("x", false);
            netMQ.CreateQueue("q", 60000);
            netMQ.Bind("x", "q", new[] { routingKey });
            var received = new BlockingCollection<string>();
            // Key and decoded payload are joined into one string, so the assertion below checks
            // both at once.
            netMQ.Subscribe("q", (key, data) => received.Add(key + ":" + Encoding.UTF8.GetString(data)), false);
            netMQ.Publish("x", routingKey, Encoding.UTF8.GetBytes("hello"));
            Assert.True(received.TryTake(out var message, 10000));
            Assert.Equal(routingKey + ":hello", message);
        }

        [Fact]
        public void InProcessClientReceivesPublishedMessage()
        {
            using var broker = new NetMQBroker(false);
            using var netMQ = new InProcessNetMQ(broker);
            publishAndReceive(netMQ);
        }

        /// <summary>
        /// The key with ü checks that a routing key with a non-ASCII character arrives unchanged
        /// over the binary stream.
        /// </summary>
        [Theory]
        [InlineData("k")]
        [InlineData("schl\u00fcssel")]
        public void NetworkClientReceivesPublishedMessage(string key)
        {
            using var broker = new NetMQBroker(false);
            // Port 0 lets the operating system choose a free port, read back from LocalEndpoint
            // for the client.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // The client connects before AcceptTcpClient is called; the pending connection
                // waits in the listener's backlog, so the accept does not block.
                var clientStream = new TcpClient("127.0.0.1", ((IPEndPoint) listener.LocalEndpoint).Port).GetStream();
                var serverStream = listener.AcceptTcpClient().GetStream();
                var factory = new CallManagerFactory();
                // Each side uses one reader-writer on its own stream for both directions, and both
                // sides share the factory, which gives every call manager a running reading loop.
                var serverReaderWriter = new ProcedureCallBinaryStreamReaderWriter<int>(serverStream, serverStream, "server");
                new NetworkStreamNetMQBrokerClient(broker, factory, serverReaderWriter, serverReaderWriter);
                var clientReaderWriter = new ProcedureCallBinaryStreamReaderWriter<int>(clientStream, clientStream, "client");
                using var netMQ = new NetworkStreamNetMQ(factory, clientReaderWriter, clientReaderWriter);
                publishAndReceive(netMQ, key);
            }
            finally
            {
                // Stopping the listener in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void WrongPasswordIsRejected()
        {
            using var broker = new NetMQBroker(false);
            using var netMQ = new InProcessNetMQ(broker);
            var exception = Assert.Throws<NetMQException>(() => netMQ.Connect(login("wrong")));
            Assert.Equal(BrokerErrorCodes.UserOrPasswordWrong, exception.BrokerErrorCode);
        }

        [Fact]
        public void MessageToExchangeWithoutQueueIsNotDelivered()
        {
            using var broker = new NetMQBroker(false);
            using var netMQ = new InProcessNetMQ(broker);
            netMQ.Connect(login());
            netMQ.CreateExchange("x", false);
            var codes = new BlockingCollection<int>();
            // NotifyFlags.Delivered asks for a delivery report; the callback gets the message id
            // and a code, here MessageNotDeliveredNoQueueBound since nothing is bound to "x".
            netMQ.Publish("x", "k", new byte[0], NotifyFlags.Delivered, (messageId, code) => codes.Add(code));
            Assert.True(codes.TryTake(out var notifyCode, 10000));
            Assert.Equal(PublishNotifyCodes.MessageNotDeliveredNoQueueBound, notifyCode);
        }

        [Fact]
        public void ExclusiveSubscribeOfSubscribedQueueIsRefused()
        {
            using var broker = new NetMQBroker(false);
            using var netMQ = new InProcessNetMQ(broker);
            netMQ.Connect(login());
            netMQ.CreateQueue("q", 60000);
            netMQ.Subscribe("q", (key, data) => { }, false);
            // A shared subscription exists already, so the exclusive one (last argument true) is
            // refused.
            var exception = Assert.Throws<NetMQException>(() => netMQ.Subscribe("q", (key, data) => { }, true));
            Assert.Equal(BrokerErrorCodes.QueueAlreadySubscribed, exception.BrokerErrorCode);
        }

        [Fact]
        public void SubscribeOfExclusivelySubscribedQueueIsRefused()
        {
            using var broker = new NetMQBroker(false);
            using var netMQ = new InProcessNetMQ(broker);
            netMQ.Connect(login());
            netMQ.CreateQueue("q", 60000);
            netMQ.Subscribe("q", (key, data) => { }, true);
            // The reverse order: an exclusive subscription first makes a later shared one fail
            // with the same code.
            var exception = Assert.Throws<NetMQException>(() => netMQ.Subscribe("q", (key, data) => { }, false));
            Assert.Equal(BrokerErrorCodes.QueueAlreadySubscribed, exception.BrokerErrorCode);
        }

        [Fact]
        public void SameMessageIdOfTwoSendersKeepsBothSubscribers()
        {
            using var broker = new NetMQBroker(false);
            using var consumer = new InProcessNetMQ(broker);
            using var sender1 = new InProcessNetMQ(broker);
            using var sender2 = new InProcessNetMQ(broker);
            consumer.Connect(login());
            sender1.Connect(login());
            sender2.Connect(login());
            consumer.CreateQueue("q", 60000);
            var received = new BlockingCollection<string>();
            var gate = new System.Threading.SemaphoreSlim(0);
            // Both subscribers use this processor, which records the key and then blocks on the
            // gate, so a subscriber stays busy until the test releases it.
            Action<string, byte[]> processor = (key, data) => { received.Add(key); gate.Wait(); };
            consumer.Subscribe("q", processor, false);
            consumer.Subscribe("q", processor, false);

            // Both senders' first message carries the same client message id.
            Assert.Equal(sender1.Publish("q", "a", new byte[0]), sender2.Publish("q", "b", new byte[0]));
            // Two keys can only arrive while both processors block when each subscriber took one
            // of the messages.
            Assert.True(received.TryTake(out _, 10000) && received.TryTake(out _, 10000));
            gate.Release(2);

            // Both subscribers are free again, so two further messages are taken at once.
            sender1.Publish("q", "c", new byte[0]);
            sender1.Publish("q", "d", new byte[0]);
            Assert.True(received.TryTake(out _, 10000) && received.TryTake(out _, 10000));
            // The final release leaves neither processor waiting on the gate when the test ends.
            gate.Release(2);
        }

        /// <summary>
        /// Gives each stream reader-writer pair a CallManager, passing the registered procedures
        /// and failure callbacks through unchanged.
        /// </summary>
        private sealed class CallManagerFactory : IProcedureCallManagerFactory<int>
        {
            public ProcedureCallManager<int> CreateProcedureCallManager(IProcedureCallStreamReader<int> reader, IProcedureCallStreamWriter<int> writer,
                Dictionary<int, Action<object[]>> registeredProcedures, Action onReadFailed = null, Action onWriteFailed = null) =>
                new CallManager(reader, writer, registeredProcedures, onReadFailed, onWriteFailed);
        }

        /// <summary>
        /// Reading starts in the constructor, reported errors are dropped, and each procedure runs
        /// on a thread-pool thread, so a procedure that waits does not hold up the thread that
        /// called ExecuteRpc.
        /// </summary>
        private sealed class CallManager : ProcedureCallManager<int>
        {
            public CallManager(IProcedureCallStreamReader<int> reader, IProcedureCallStreamWriter<int> writer, Dictionary<int, Action<object[]>> procedures, Action onReadFailed, Action onWriteFailed)
                : base(reader, writer, procedures, onReadFailed, onWriteFailed)
            {
                StartReading();
            }

            protected override void Error(string errorMessage)
            {
            }

            protected override void ExecuteRpc(Action<object[]> registeredProcedure, object[] parameterValues) =>
                System.Threading.ThreadPool.QueueUserWorkItem(_ => registeredProcedure(parameterValues));
        }
    }
}

/*
 * Covers the RPC layer and the in-memory message bus. Each test starts service managers with
 * FolderApplicationPath.Run in a fresh temporary folder, and Dispose deletes that folder after the
 * test has terminated its managers. In the first test, one manager hosts an in-memory id block
 * storage. A second manager has registered that storage interface as an external feature, so its
 * id provider reaches the first manager's storage through a proxy. The second test subscribes
 * consumers on one exchange under routing keys, then checks exclusive keys and which consumer gets
 * a published message.
 */
using System;
using System.IO;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.uniqueIds;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services.uniqueIds;
using Xunit;

namespace Backend.Tests.p009
{
    public class RpcTests : IDisposable
    {
        /// <summary>
        /// Storage kept in memory and shared by every context, since the context id is never looked
        /// at; ContextExists and CreateContext accept any id.
        /// </summary>
        private sealed class MemoryIdBlockStorage : UniqueIdBlockStorageService
        {
            /// <summary>
            /// Only grows, so a block is never handed out twice.
            /// </summary>
            private long nextId = StartId;
            public override bool ContextExists(object contextId) => true;
            public override void CreateContext(object contextId) { }
            /// <summary>
            /// Gives the block that starts at nextId and moves nextId past it. With nextId at n and
            /// idCount 2, the block is n..n+1 and nextId becomes n+2, so the next call goes on from
            /// there.
            /// </summary>
            public override IdBlockData GetIdBlock(object contextId, int idCount) => new IdBlockData { FirstId = nextId, LastId = (nextId += idCount) - 1 };
            /// <summary>
            /// Always throws with the context id in the message, so the test can check that the
            /// client's delete reached this instance and that the exception came back with its type
            /// and text.
            /// </summary>
            public override void DeleteContext(object contextId) => throw new InvalidOperationException("context " + contextId + " is in use");
        }

        /// <summary>
        /// xUnit builds one instance per test, so every test gets its own folder as the application
        /// path of the managers it starts.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rpc-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void IdProviderTakesIdBlocksFromTheStorageOfTheOtherServiceManager()
        {
            const string configuration = "{\"messageBusType\":\"inMemory\"}";
            // Server side: the communication cluster on the in-memory bus plus the block storage.
            var server = FolderApplicationPath.Run(folder, configuration, FrameworkServiceClusters.CommunicationServices, [new MemoryIdBlockStorage()]);
            var communication = FrameworkServiceClusters.CommunicationServices;
            // The client's own features include no IUniqueIdBlockStorage. Registering it as an
            // external feature under this service name is what lets the client's id provider use
            // the server's storage.
            communication.GetService<IRpcExternalReferenceRegistration>().RegisterExternalFeatureReference<IUniqueIdBlockStorage>("welvanix.services.storage.uniqueIdBlock");
            var client = FolderApplicationPath.Run(folder, configuration, communication, [new UniqueIdProviderService()]);
            var ids = client.GetFeature<IUniqueIdProvider>();

            // Three calls on one context return consecutive ids, so blocks fetched across the bus
            // follow on without gaps.
            Assert.Equal(new long[] { 1, 2, 3 }, new[] { ids.GetNextId("files", 2), ids.GetNextId("files", 2), ids.GetNextId("files", 2) });
            // The delete goes through the proxy, and the server's exception is thrown here with
            // its message intact.
            Assert.Equal("context files is in use", Assert.Throws<InvalidOperationException>(() => ids.DeleteContext("files")).Message);
            // Comparing proxies asks the other service nothing.
            var storage = client.GetFeature<IUniqueIdBlockStorage>();
            Assert.Equal((true, false), (storage.Equals(storage), storage.Equals(ids)));
            // Terminated in the reverse order of starting, before Dispose removes the folder.
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
        }

        [Fact]
        public void ConsumersOfTheInMemoryBusGetTheMessagesOfTheirKeys()
        {
            var serviceManager = FolderApplicationPath.Run(folder, "{\"messageBusType\":\"inMemory\"}", FrameworkServiceClusters.CommunicationServices);
            var messageBus = serviceManager.GetFeature<IMessageBus>();
            // An exclusive consumer keeps its key from later consumers.
            messageBus.Subscribe<int>("stream.data", _ => { }, true, false, ["stream"]);
            // The exclusive consumer above holds the key "stream", so a second consumer on that
            // key is refused with AccessViolationException.
            Assert.Throws<AccessViolationException>(() => messageBus.Subscribe<int>("stream.data", _ => { }, false, false, ["stream"]));
            // A different key on the same exchange is still free, so exclusivity holds per key.
            messageBus.Subscribe<int>("stream.data", _ => { }, false, false, ["other"]);

            // Every consumer of the message's key gets it, and only those.
            var received = new System.Collections.Concurrent.BlockingCollection<string>();
            // Two consumers on one exchange, with different keys and message types, each adding a
            // tagged line to received.
            messageBus.Subscribe<string>("system", message => received.Add("control " + message), false, true, ["control"]);
            messageBus.Subscribe<int>("system", message => received.Add("health " + message), false, true, ["health"]);
            // Published with the key "health", so only the int consumer matches.
            messageBus.Publish("system", 5, "health");
            // Waits up to five seconds instead of assuming that delivery has already happened when
            // Publish returns.
            Assert.True(received.TryTake(out var first, 5000));
            Assert.Equal("health 5", first);
            serviceManager.RunServices(RunLevel.Terminate);
        }
    }
}

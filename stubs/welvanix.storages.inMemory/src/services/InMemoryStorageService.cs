// Stand-in for SQL Server: base of the in-memory storages, in place of 019's MsSqlCoreBaseStorageService.
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services;

namespace welvanix.storages.inMemory.services
{
    /// <summary>
    /// Registers each RPC name of the storage. The data lives in this process only, so every name is a global singleton.
    /// </summary>
    public abstract class InMemoryStorageService : Service
    {
        protected readonly object access = new object();

        [InjectedService(RunLevel.Load)] protected INotification notification;
        [InjectedService(RunLevel.Load)] protected ICurrentTime currentTime;
        [InjectedService(RunLevel.Load)] protected IObjectSerializer objectSerializer;
        [InjectedService(RunLevel.Load)] private IRpcFeatureRegistration rpcFeatureRegistration;
        [InjectedService(RunLevel.Startup)] protected IUniqueIdProvider uniqueIdProvider;

        protected abstract string[] ServiceNames { get; }

        /// <summary>The next id of the context, from the project's unique-id services (in place of an identity column).</summary>
        protected long NextId(string contextId) => uniqueIdProvider.GetNextId(contextId, 100);

        /// <summary>A copy through the serializer, as a database hands out what it stored and keeps what it was given.</summary>
        protected T Copy<T>(T value) => objectSerializer.Deserialize<T>(objectSerializer.Serialize(value));

        protected override void Load()
        {
            base.Load();
            foreach (var serviceName in ServiceNames)
                rpcFeatureRegistration.RegisterRpcFeature(serviceName, () => this, true, true);
        }
    }
}

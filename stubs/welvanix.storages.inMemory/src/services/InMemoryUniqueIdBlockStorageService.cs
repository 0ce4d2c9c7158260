// Stand-in for SQL Server: the id block storage in memory, in place of 019's MsSqlUniqueIdBlockStorageService.
using System;
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.uniqueIds;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services.uniqueIds;

namespace welvanix.storages.inMemory.services
{
    /// <summary>The next free id per context, the context known by its serialized form.</summary>
    public sealed class InMemoryUniqueIdBlockStorageService : UniqueIdBlockStorageService
    {
        private readonly Dictionary<string, long> nextIds = new Dictionary<string, long>();

        [InjectedService(RunLevel.Load)] private IObjectSerializer objectSerializer;

        public override bool ContextExists(object contextId)
        {
            lock (nextIds)
                return nextIds.ContainsKey(objectSerializer.Serialize(contextId));
        }

        public override void CreateContext(object contextId)
        {
            lock (nextIds)
                if (!nextIds.ContainsKey(objectSerializer.Serialize(contextId)))
                    nextIds[objectSerializer.Serialize(contextId)] = StartId;
        }

        public override IdBlockData GetIdBlock(object contextId, int idCount)
        {
            if (idCount <= 0)
                throw new ArgumentOutOfRangeException(nameof(idCount));

            CreateContext(contextId);
            lock (nextIds)
            {
                var firstId = nextIds[objectSerializer.Serialize(contextId)];
                nextIds[objectSerializer.Serialize(contextId)] = firstId + idCount;
                return new IdBlockData { FirstId = firstId, LastId = firstId + idCount - 1 };
            }
        }

        public override void DeleteContext(object contextId)
        {
            lock (nextIds)
                nextIds.Remove(objectSerializer.Serialize(contextId));
        }
    }
}

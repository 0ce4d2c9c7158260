/*
 * Hands out consecutive ids per context from a cached block, fetching a new block from
 * IUniqueIdBlockStorage whenever the context has none.
 */
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.uniqueIds;
using welvanix.core.framework.interfaces.uniqueIds;

namespace welvanix.core.framework.services.uniqueIds
{
   public sealed class UniqueIdProviderService : Service, IUniqueIdProvider
   {
      [InjectedService( RunLevel.Startup )] private IUniqueIdBlockStorage uniqueIdBlockStorage;

      /// <summary>
      /// blockSize only matters when a new block is fetched. With a block from 1 to 1000,
      /// successive calls return 1, 2, and so on up to 1000. After 1000, FirstId is 1001, the block
      /// is dropped, and the next call fetches another. The storage call runs inside the lock, so
      /// other callers wait for it.
      /// </summary>
      public long GetNextId( object contextId, int blockSize = 1000 )
      {
         lock ( idBlocks )
         {
            if ( !idBlocks.TryGetValue( contextId, out var idBlock ) )
            {
               idBlock = uniqueIdBlockStorage.GetIdBlock( contextId, blockSize );
               idBlocks[contextId] = idBlock;
            }

            var nextId = idBlock.FirstId;
            idBlock.FirstId = nextId + 1;
            if ( idBlock.FirstId > idBlock.LastId )
               idBlocks.Remove( contextId );
            return nextId;
         }
      }

      /// <summary>
      /// Any unused ids left in the cached block are discarded along with the context.
      /// </summary>
      public void DeleteContext( object contextId )
      {
         lock ( idBlocks )
         {
            idBlocks.Remove( contextId );
            uniqueIdBlockStorage.DeleteContext( contextId );
         }
      }

      /// <summary>
      /// Declared last, but as an initialised field it exists before any method locks on it.
      /// </summary>
      private readonly Dictionary<object, IdBlockData> idBlocks = new Dictionary<object, IdBlockData>();
   }
}

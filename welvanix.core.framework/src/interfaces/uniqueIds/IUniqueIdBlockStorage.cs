/*
 * Keeps id contexts keyed by object: checking, creating and deleting a context and handing out an
 * IdBlockData for a requested number of ids.
 */
using welvanix.core.framework.data.uniqueIds;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.uniqueIds
{
   public interface IUniqueIdBlockStorage : IFeature
   {
      bool ContextExists(object contextId);
      void CreateContext(object contextId);
      IdBlockData GetIdBlock(object contextId, int idCount);
      void DeleteContext(object contextId);
   }
}

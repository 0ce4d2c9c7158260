/*
 * Returns the next long id for a context, with blockSize defaulting to 1000.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.uniqueIds
{
   public interface IUniqueIdProvider : IFeature
   {
      long GetNextId(object contextId, int blockSize = 1000);
      void DeleteContext(object contextId);
   }
}

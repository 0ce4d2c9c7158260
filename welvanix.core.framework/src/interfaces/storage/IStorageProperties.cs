/*
 * Exposes settable flags for limited processing resources, limited memory resources and
 * persistence support.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.storage
{
   public interface IStorageProperties : IFeature
   {
      bool HasLimitedProcessingResources { get; set; }
      bool HasLimitedMemoryResources { get; set; }
      bool HasPersistenceSupport { get; set; }
   }
}

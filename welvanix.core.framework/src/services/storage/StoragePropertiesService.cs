/*
 * Holds three settable flags describing storage capabilities, exposed through IStorageProperties
 * and marked with a RemoteFeature attribute under the welvanix.services.storageProperties name.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.storage;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.storage
{
    [RemoteFeature("welvanix.services.storageProperties", true, true)]
    public sealed class StoragePropertiesService : Service, IStorageProperties
    {
        public bool HasLimitedProcessingResources { get; set; }
        public bool HasLimitedMemoryResources { get; set; }
        public bool HasPersistenceSupport { get; set; }
    }
}

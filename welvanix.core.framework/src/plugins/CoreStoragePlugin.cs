/*
 * Storage plugin that registers numeric serialized-type ids for general arrays and for the entry,
 * account reference and language string data types and their arrays. The registry is taken from
 * the services already collected, before the plugin's own services are returned. It then
 * contributes the storage properties, statistics calculator and singleton services. It registers
 * no external resources.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.environment;
using welvanix.core.framework.services.statistics;
using welvanix.core.framework.services.storage;
using System.Collections.Generic;

namespace welvanix.core.framework.plugins
{
    public sealed class CoreStoragePlugin : Service, IStoragePlugin
    {
        public int InitializationRank => 1;

        public Service[] GetPluginServices(List<IFeature> services)
        {
            var serializedTypeRegistry = ServicesExtension.GetService<ISerializedTypeRegistry>(services);
            // Each element type and its array type get their own id.
            serializedTypeRegistry.RegisterSerializedType(1, typeof(object[]));
            serializedTypeRegistry.RegisterSerializedType(2, typeof(string[]));
            serializedTypeRegistry.RegisterSerializedType(100, typeof(AccessControlListEntryData));
            serializedTypeRegistry.RegisterSerializedType(101, typeof(AccessControlListEntryData[]));
            serializedTypeRegistry.RegisterSerializedType(102, typeof(AccountReferenceData));
            serializedTypeRegistry.RegisterSerializedType(103, typeof(AccountReferenceData[]));
            serializedTypeRegistry.RegisterSerializedType(104, typeof(LanguageStringData));
            serializedTypeRegistry.RegisterSerializedType(105, typeof(LanguageStringData[]));
            return new Service[] { new StoragePropertiesService(), new StatisticsCalculatorService(), new SingletonService() };
        }

        public void RegisterExternalResources(ServiceManager serviceManager) { }
    }
}

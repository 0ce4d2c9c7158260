using System.Collections.Generic;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.database;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.core.framework.services.uniqueIds;

namespace welvanix.core.storages.mssql.plugins
{
    /// <summary>
    ///     Class CoreStoragePlugin.
    /// </summary>
    /// <seealso cref="welvanix.core.framework.services.Service" />
    /// <seealso cref="welvanix.core.framework.interfaces.plugins.IStoragePlugin" />
    public sealed class CoreStoragePlugin : Service, IStoragePlugin
    {
        #region Public Properties

        /// <summary>
        ///     Gets the initialization rank.
        /// </summary>
        /// <value>The initialization rank.</value>
        public int InitializationRank => 1;

        #endregion

        #region Public Methods

        /// <summary>
        ///     Gets the plugin services.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <returns>Service[].</returns>
        public Service[] GetPluginServices(List<IFeature> services)
        {
            // Everything in this array is created by this plugin, so adding or removing a service
            // here changes what the storage layer offers.
            return new Service[]
            {
                new UniqueIdProviderService(),
                new DataBaseCommandCollectionLoaderService(),
                new DataBaseSchemaUpdateProgressService(),
                new DataBaseSchemaManagerService(),
                new ExecutionPlanService()
            };
        }

        /// <summary>
        ///     Registers the external resources.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        public void RegisterExternalResources(ServiceManager serviceManager)
        {
        }

        #endregion
    }
}

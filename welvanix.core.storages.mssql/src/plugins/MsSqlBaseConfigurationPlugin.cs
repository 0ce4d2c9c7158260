using System.Collections.Generic;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.storages.mssql.services;

namespace welvanix.core.storages.mssql.plugins
{
    /// <summary>
    ///     Class MsSqlBaseConfigurationPlugin.
    /// </summary>
    /// <seealso cref="Service" />
    /// <seealso cref="IBaseConfigurationPlugin" />
    public sealed class MsSqlBaseConfigurationPlugin : Service, IBaseConfigurationPlugin
    {
        #region Public Properties

        /// <summary>
        ///     Gets the initialization rank.
        /// </summary>
        /// <value>The initialization rank.</value>
        public int InitializationRank => 0;

        #endregion

        #region Public Methods

        /// <summary>
        ///     Gets the plugin services.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <returns>Service[].</returns>
        public Service[] GetPluginServices(List<IFeature> services)
        {
            // Rank 0 places this plugin ahead of the storage plugin, which has rank 1, if ranks
            // are processed in ascending order; the string passed here is the name of the change
            // notification.
            return new Service[]
            {
                new MsSqlDataBaseConfigurationService
                    ("welvanix.mssql.baseConfiguration.changed", 0)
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

/*
 * Exposes the MS SQL base configuration as a plugin: asking for its services registers that
 * feature for external RPC reference under a fixed name, then returns one configuration service.
 */
using System.Collections.Generic;
using welvanix.core.configuration.mssql.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.storages.mssql.data;

namespace welvanix.core.configuration.mssql.plugins {
public sealed class MsSqlConfigurationPlugin : IConfigurationPlugin {
    #region IPlugin implementation
    public int InitializationRank { get; } = 100;

    public Service[] GetPluginServices(List<IFeature> services) {
      services.GetService<IRpcExternalReferenceRegistration>(true)
          .RegisterExternalFeatureReference<IBaseConfiguration<MsSqlDataBaseConfigurationData>>(
              "welvanix.baseConfiguration.mssql"
              );
      // Each call builds a fresh service instance.
      return new Service[] {
          new MsSqlConfigurationService(),
      };
    }

    /// <summary>
    /// Does nothing; this plugin's only registration happens in GetPluginServices.
    /// </summary>
    public void RegisterExternalResources(ServiceManager serviceManager) {
    }

    #endregion
}
}

/*
 * Describes a plugin that gives an initialization rank, returns its Service instances from the
 * current feature list, and registers external resources with a ServiceManager.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.plugins
{
   public interface IPlugin
   {
      int InitializationRank { get; }

      Service[] GetPluginServices(List<IFeature> services);
      void RegisterExternalResources(ServiceManager serviceManager);
   }
}

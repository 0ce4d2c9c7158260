/*
 * Describes a service lifecycle: ConstructInstance receives the ServiceManager and a configuration
 * handler, the service reports the feature types it implements and those it requires at a run
 * level, and EnterRunLevel passes it a run level with a set of features.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.services;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.services
{
   public interface IService : IFeature
   {
      [SuppressTracing]
      void ConstructInstance(ServiceManager serviceManager, IConfigurationHandler valueHandler);

      IEnumerable<Type> GetImplementedFeatures();
      IEnumerable<Type> GetRequiredFeatures(RunLevel currentRunLevel);
      void EnterRunLevel(RunLevel runLevel, IEnumerable<IFeature> runLevelServices);
   }
}

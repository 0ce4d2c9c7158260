/*
 * Keeps unit configurations keyed by name, filled by RegisterUnitConfiguration and read back as an
 * array by GetUnitConfigurations.
 */
using welvanix.core.framework.services;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.configuration.services
    {
    using welvanix.core.configuration.interfaces;
    using welvanix.core.framework.interfaces.services;

    public sealed class ConfigurationManagerService : Service, IConfigurationManager, IFeature
        {
        /// <summary>
        /// The key is each configuration's Name, so names must be unique and non-null.
        /// </summary>
        readonly Dictionary<string, IUnitConfiguration> unitConfigurations = new Dictionary<string, IUnitConfiguration>();

        public void RegisterUnitConfiguration(IUnitConfiguration unitConfiguration)
            {
            // Dictionary.Add throws on a duplicate or null name, so registering the same name
            // twice fails instead of replacing the first entry.
            unitConfigurations.Add(unitConfiguration.Name, unitConfiguration);
            }

        public IUnitConfiguration[] GetUnitConfigurations()
            {
            // Returns a new array, so later registrations do not change it.
            return unitConfigurations.Values.ToArray();
            }
        }
    }

// Stand-in for SQL Server: the technology settings in memory, in place of 028's MsSqlTechnologyStorageService.
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.data.resource;
using welvanix.technologies.core.data.technology;
using welvanix.technologies.core.interfaces.technology;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>Configuration values per technology and scope, and the property configurations by technology and name.</summary>
    public sealed class InMemoryTechnologyStorageService : InMemoryStorageService, ITechnologyStorage
    {
        private readonly Dictionary<(int, int, string), TechnologyConfigurationValueData> values = new Dictionary<(int, int, string), TechnologyConfigurationValueData>();
        private readonly Dictionary<(int, string), PropertyConfigurationData> propertyConfigurations = new Dictionary<(int, string), PropertyConfigurationData>();

        protected override string[] ServiceNames { get; } = { "welvanix.technologies.technologyStorage" };

        public void SetTechnologyConfigurationValues(int technologyId, TechnologyConfigurationValueData[] technologyConfigurationValues)
        {
            lock (access)
                foreach (var value in technologyConfigurationValues ?? new TechnologyConfigurationValueData[0])
                    values[(technologyId, value.ScopeId, value.ValueId)] = value;
        }

        public TechnologyConfigurationValueData[] GetTechnologyConfigurationValues(int technologyId)
        {
            lock (access)
                return values.Where(entry => entry.Key.Item1 == technologyId).Select(entry => entry.Value).ToArray();
        }

        /// <summary>Adds the configurations of properties not known yet.</summary>
        public void SetTechnologyPropertyConfigurations(PropertyConfigurationData[] configurations)
        {
            lock (access)
                foreach (var configuration in configurations.Where(configuration => !propertyConfigurations.ContainsKey((configuration.TechnologyId, configuration.Name))))
                    propertyConfigurations[(configuration.TechnologyId, configuration.Name)] = configuration;
        }

        public void UpdateTechnologyPropertyConfigurations(PropertyConfigurationData[] configurations)
        {
            lock (access)
                foreach (var configuration in configurations.Where(configuration => propertyConfigurations.ContainsKey((configuration.TechnologyId, configuration.Name))))
                    propertyConfigurations[(configuration.TechnologyId, configuration.Name)] = configuration;
        }

        /// <summary>All configurations when no names are given.</summary>
        public PropertyConfigurationData[] GetTechnologyPropertyConfigurations(string[] propertyNames = null)
        {
            lock (access)
                return propertyConfigurations.Values.Where(configuration => propertyNames == null || propertyNames.Contains(configuration.Name)).ToArray();
        }
    }
}

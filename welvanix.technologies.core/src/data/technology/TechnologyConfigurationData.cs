/*
 * Groups a technology's configuration values and property configurations. Both arrays default to
 * the shared empty array and are never null unless assigned.
 */
using welvanix.technologies.core.data.resource;
using System;

namespace welvanix.technologies.core.data.technology
{
    public sealed class TechnologyConfigurationData
    {
        public TechnologyConfigurationValueData[] ConfigurationValues { get; set; } = Array.Empty<TechnologyConfigurationValueData>();
        public PropertyConfigurationData[] PropertyConfigurations { get; set; } = Array.Empty<PropertyConfigurationData>();
    }
}

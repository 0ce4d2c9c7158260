/*
 * Holds a process-wide static map from integer ids to configuration value descriptors, used by the
 * id-based lookups. Registration resolves the descriptor's type name first and rejects an id that
 * is already taken.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.data.configuration;

namespace welvanix.core.framework.services.configuration
{
    public static class ApplicationConfigurationValueRegistry
    {
        public static void RegisterApplicationConfigurationValue(ApplicationConfigurationValueData applicationConfigurationValue)
        {
            // The type is resolved before adding and throws if the name cannot be resolved, so a
            // bad type name registers nothing.
            applicationConfigurationValue.Type = Type.GetType(applicationConfigurationValue.TypeName, throwOnError: true);
            try
            {
                Values.Add(applicationConfigurationValue.Id, applicationConfigurationValue);
            }
            catch (ArgumentException)
            {
                // Dictionary.Add throws on a duplicate id. The replacement message names the path,
                // name and description already registered under that id.
                throw new ArgumentException($"The id {applicationConfigurationValue.Id} has already been registered for value {Values[applicationConfigurationValue.Id].Path} ({Values[applicationConfigurationValue.Id].Name}: {Values[applicationConfigurationValue.Id].Description})");
            }
        }

        public static ApplicationConfigurationValueData GetApplicationConfigurationValue(int id)
        {
            // An unregistered id throws KeyNotFoundException.
            return Values[id];
        }

        private static readonly Dictionary<int, ApplicationConfigurationValueData> Values = new Dictionary<int, ApplicationConfigurationValueData>();
    }
}

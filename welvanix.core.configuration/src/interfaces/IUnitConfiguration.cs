using System;
using System.Collections.Generic;
using welvanix.core.configuration.data;
using welvanix.core.framework.data.localization;

namespace welvanix.core.configuration.interfaces
{
    /// <summary>
    /// Contract for one logical unit of settings. Configurations are exchanged as dictionaries of
    /// key to value.
    /// </summary>
    public interface IUnitConfiguration
    {
        /// <summary>
        /// The order in which the configuration is executed.
        /// </summary>
        int Order { get; }

        /// <summary>
        /// The name of the unit configuration.
        /// This name is used to register the unit configuration with the configuration manager.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The status message processor to use for this unit configuration.
        /// This processor determines how status messages are handled and displayed for this configuration.
        /// </summary>
        Action<int, LanguageStringData> StatusMessageProcessor { get; set; }

        /// <summary>
        /// Returns the configuration parameters as a dictionary.
        /// In the dictionary, the key is [unit configuration name].[key] and the value is the parameter value.
        /// </summary>
        Dictionary<string, ConfigurationParameterData> Parameters { get; }

        /// <summary>
        /// Creates the default configuration.
        /// </summary>
        Dictionary<string, object> CreateDefaultConfiguration();

        /// <summary>
        /// Loads the current configuration.
        /// </summary>
        Dictionary<string, object> LoadCurrentConfiguration();

        /// <summary>
        /// Returns a summary even if the system is not yet configured. This function should be based on the default configuration and check if the configuration is satisfied.
        /// </summary>
        SummaryData[] GetSummary(Dictionary<string, object> configuration);

        /// <summary>
        /// Check if two configurations are equal. This is used to check if the configuration has changed and if it needs to be tested and saved.
        /// </summary>
        bool AreConfigurationsEqual(Dictionary<string, object> config1, Dictionary<string, object> config2);

        /// <summary>
        /// Tests the current configuration.
        /// </summary>
        Dictionary<string, LanguageStringData> TestCurrentConfiguration(Action<TimeSpan> testProgress);

        /// <summary>
        /// Tests the specified configuration.
        /// </summary>
        Dictionary<string, LanguageStringData> TestAndSaveConfiguration(Dictionary<string, object> configuration, Action<TimeSpan> testProgress);
    }
}

/*
 * Serves as the base for configuration units: it leaves every IUnitConfiguration member abstract
 * except the status callback. During the service's Register step it hands itself to the
 * configuration manager, so each concrete unit becomes known to the manager without registering
 * itself.
 */
using welvanix.core.configuration.data;
using welvanix.core.configuration.interfaces;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.services;
using System;
using System.Collections.Generic;

namespace welvanix.core.configuration.services
{
    public abstract class UnitConfigurationService : Service, IUnitConfiguration
    {
        /// <summary>
        /// Injected at the Register run level because Register below dereferences it.
        /// </summary>
        [InjectedService(RunLevel.Register)]
        private IConfigurationManager configurationManager;

        #region IUnitConfiguration
        public abstract Int32 Order { get; }
        public abstract String Name { get; }
        public abstract Dictionary<String, ConfigurationParameterData> Parameters { get; }
        public abstract Dictionary<String, Object> CreateDefaultConfiguration();
        public abstract Dictionary<String, Object> LoadCurrentConfiguration();
        public abstract SummaryData[] GetSummary(Dictionary<String, Object> configuration);
        public abstract Boolean AreConfigurationsEqual(Dictionary<String, Object> config1, Dictionary<String, Object> config2);
        public abstract Dictionary<String, LanguageStringData> TestCurrentConfiguration(Action<TimeSpan> testProgress);
        public abstract Dictionary<String, LanguageStringData> TestAndSaveConfiguration(Dictionary<String, Object> configuration, Action<TimeSpan> testProgress);
        /// <summary>
        /// Callback receiving an integer and a language string, which callers may set. It is stored
        /// but not called in this class.
        /// </summary>
        public Action<Int32, LanguageStringData> StatusMessageProcessor { get; set; }

        protected override void Register()
        {
            // The base registration runs before this unit is handed to the configuration manager.
            base.Register();
            configurationManager.RegisterUnitConfiguration(this);
        }
        #endregion
    }
}

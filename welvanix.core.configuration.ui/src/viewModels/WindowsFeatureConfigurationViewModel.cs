/*
 * Configuration step for the unit named "WindowsFeatures", showing the install state of the
 * required Windows features. The constructor seeds FeaturesResult with one default-state item per
 * required name, so the view has rows before any query runs, and then starts a load. Each load
 * completion queries the current states through IWindowsFeatures and replaces FeaturesResult. A
 * save sends only the dism.install flag, set to true, for the base class to merge over the stored
 * settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using welvanix.core.configuration.interfaces;
using welvanix.core.configuration.services;
using welvanix.core.configuration.ui.types;
using welvanix.core.framework.services;

namespace welvanix.core.configuration.ui.viewModels
{
    public sealed class WindowsFeatureConfigurationViewModel : UnitConfigurationViewModel
    {
        readonly HashSet<string> featureNames;
        readonly IWindowsFeatures windowsFeatures;
        
        public WindowsFeatureConfigurationViewModel(ServiceManager serviceManager) : base(serviceManager, "WindowsFeatures")
        {
            windowsFeatures = serviceManager.GetFeature<IWindowsFeatures>();
            
            featureNames = WindowsFeaturesService.RequiredFeatures;
            
            FeaturesResult = new FeaturesResult(
                featureNames.Select(f => new WindowsFeatureStateItem(f, default)).ToArray(),
                featureNames);
        
            LoadConfiguration();
        }

        /// <summary>
        /// Saving stays disabled until the default configuration has been acknowledged.
        /// </summary>
        protected override bool SaveConfigurationCanExecute() => base.SaveConfigurationCanExecute() && !IsDefaultConfiguration;

        #region Properties

        public static readonly DependencyProperty FeaturesResultProperty =
            DependencyProperty.Register("FeaturesResult", typeof(FeaturesResult), typeof(WindowsFeatureConfigurationViewModel),
                new PropertyMetadata(null));

        public FeaturesResult FeaturesResult
        {
            get => (FeaturesResult)GetValue(FeaturesResultProperty);
            set => SetValue(FeaturesResultProperty, value);
        }

        #endregion

        protected override void HandleConfiguration(Dictionary<string, object> configuration)
        {
            base.HandleConfiguration(configuration);

            // Queried again on every load completion, which runs on the UI context, so the query
            // runs there too.
            var featureStates = windowsFeatures
                .GetFeatureStates(featureNames)
                .Select(fs => new WindowsFeatureStateItem(fs.Key, fs.Value))
                .ToArray();
                
            FeaturesResult = new FeaturesResult(featureStates, featureNames);
            
            if (configuration == null) { return; }
            
            // The cast throws if dism.install is missing or does not hold a bool.
            var installFeatures = (bool)configuration["dism.install"];
        }

        protected override Dictionary<string, object> PrepareConfiguration()
        {
            // Only this flag is sent; the base class merges it over the stored settings, then
            // tests and saves the result.
            var configuration = new Dictionary<string, object>
            {
                ["dism.install"] = true
            };

            return configuration;
        }
    }
}

/*
 * Keeps the license file path in a WPF dependency property and gives it to the base class as a
 * one-entry settings dictionary when the base class prepares the settings to store.
 */
using System.Collections.Generic;
using System.Windows;
using welvanix.core.framework.services;

namespace welvanix.core.configuration.ui.viewModels
{
    /// <summary>
    /// Step for the license file to register.
    /// </summary>
    public sealed class LicenseConfigurationViewModel : UnitConfigurationViewModel
    {
        public LicenseConfigurationViewModel(ServiceManager serviceManager) : base(serviceManager, "License")
        {
            LoadConfiguration();
        }

        public static readonly DependencyProperty LicenseFilePathProperty =
            DependencyProperty.Register("LicenseFilePath", typeof(string), typeof(LicenseConfigurationViewModel),
                new PropertyMetadata(null));

        public string LicenseFilePath
        {
            get => (string)GetValue(LicenseFilePathProperty);
            set => SetValue(LicenseFilePathProperty, value);
        }

        protected override Dictionary<string, object> PrepareConfiguration()
        {
            // The path is trimmed, but a null path stays null rather than becoming an empty
            // string.
            return new Dictionary<string, object>
            {
                ["license.FilePath"] = LicenseFilePath?.Trim()
            };
        }
    }
}

/*
 * Keeps server, instance and database name in dependency properties for the view.
 * HandleConfiguration fills them from the settings dictionary it is given, and
 * PrepareConfiguration returns them trimmed under the same three keys. A value written out and
 * then read back returns under the same key.
 */
using System.Collections.Generic;
using System.Windows;
using welvanix.core.configuration.ui.viewModels;
using welvanix.core.framework.services;

namespace welvanix.core.configuration.mssql.ui.viewModels
{
    /// <summary>
    /// Step for the database server, instance and database; the account settings stay as stored.
    /// </summary>
    public sealed class MssqlConfigurationViewModel : UnitConfigurationViewModel
    {
        public MssqlConfigurationViewModel(ServiceManager serviceManager) : base(serviceManager, "MS-SQL")
        {
            LoadConfiguration();
        }

        public static readonly DependencyProperty ServerNameProperty =
            DependencyProperty.Register("ServerName", typeof(string), typeof(MssqlConfigurationViewModel), new PropertyMetadata(null));

        public string ServerName
        {
            get => (string)GetValue(ServerNameProperty);
            set => SetValue(ServerNameProperty, value);
        }

        public static readonly DependencyProperty InstanceNameProperty =
            DependencyProperty.Register("InstanceName", typeof(string), typeof(MssqlConfigurationViewModel), new PropertyMetadata(null));

        public string InstanceName
        {
            get => (string)GetValue(InstanceNameProperty);
            set => SetValue(InstanceNameProperty, value);
        }

        public static readonly DependencyProperty DataBaseNameProperty =
            DependencyProperty.Register("DataBaseName", typeof(string), typeof(MssqlConfigurationViewModel), new PropertyMetadata(null));

        public string DataBaseName
        {
            get => (string)GetValue(DataBaseNameProperty);
            set => SetValue(DataBaseNameProperty, value);
        }

        protected override void HandleConfiguration(Dictionary<string, object> configuration)
        {
            // The base class handles the dictionary first. A null dictionary then leaves the three
            // fields as they were.
            base.HandleConfiguration(configuration);

            if (configuration == null) { return; }

            // The indexer throws KeyNotFoundException if any of the three keys is missing, and the
            // cast throws if a value is not a string. A stored null is accepted.
            ServerName = (string)configuration["dataBase.server"];
            InstanceName = (string)configuration["dataBase.instance"];
            DataBaseName = (string)configuration["dataBase.name"];
        }

        protected override Dictionary<string, object> PrepareConfiguration()
        {
            // Only the instance falls back to an empty string when null. A blank default instance
            // is written as "", while a missing server or database name stays null.
            return new Dictionary<string, object>
            {
                ["dataBase.server"] = ServerName?.Trim(),
                ["dataBase.instance"] = InstanceName?.Trim() ?? string.Empty,
                ["dataBase.name"] = DataBaseName?.Trim()
            };
        }
    }
}

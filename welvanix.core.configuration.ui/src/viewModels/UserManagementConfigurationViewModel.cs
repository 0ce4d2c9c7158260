/*
 * Configuration step for the unit named "User-Management", editing an admin group name and an
 * admin user name. The constructor starts a load at once. HandleConfiguration copies the two
 * settings into bindable properties, and PrepareConfiguration hands back trimmed copies for the
 * base class to merge, test and save.
 */
using System.Collections.Generic;
using System.Windows;
using welvanix.core.configuration.ui.controls;
using welvanix.core.framework.services;

namespace welvanix.core.configuration.ui.viewModels
{
    public sealed class UserManagementConfigurationViewModel : UnitConfigurationViewModel
    {
        public UserManagementConfigurationViewModel(ServiceManager serviceManager) : base(serviceManager, "User-Management")
        {
            LoadConfiguration();
        }

        /// <summary>
        /// Saving stays disabled until AcknowledgeDefaultConfigurationCommand clears
        /// IsDefaultConfiguration.
        /// </summary>
        protected override bool SaveConfigurationCanExecute() => base.SaveConfigurationCanExecute() && !IsDefaultConfiguration;
        
        #region Properties

        public static readonly DependencyProperty AdminGroupNameProperty =
            DependencyProperty.Register("AdminGroupName", typeof(string), typeof(UserManagementConfigurationViewModel),
                new PropertyMetadata(null));

        public string AdminGroupName
        {
            get => (string)GetValue(AdminGroupNameProperty);
            set => SetValue(AdminGroupNameProperty, value);
        }

        public static readonly DependencyProperty AdminUserNameProperty =
            DependencyProperty.Register("AdminUserName", typeof(string), typeof(UserManagementConfigurationViewModel),
                new PropertyMetadata(null));

        public string AdminUserName
        {
            get => (string)GetValue(AdminUserNameProperty);
            set => SetValue(AdminUserNameProperty, value);
        }
        #endregion

        protected override void HandleConfiguration(Dictionary<string, object> configuration)
        {
            base.HandleConfiguration(configuration);

            if (configuration == null) { return; }

            // The indexer throws KeyNotFoundException if a key is absent, and the cast throws for
            // a value that is not a string.
            AdminGroupName = (string)configuration["userManagement.adminGroupName"];
            AdminUserName = (string)configuration["userManagement.adminUserName"];
        }

        protected override Dictionary<string, object> PrepareConfiguration()
        {
            // Trim throws NullReferenceException if either field is still null, for example before
            // any configuration has been loaded.
            var configuration = new Dictionary<string, object>
            {
                ["userManagement.adminGroupName"] = AdminGroupName.Trim(),
                ["userManagement.adminUserName"] = AdminUserName.Trim()
            };

            return configuration;
        }
    }
}

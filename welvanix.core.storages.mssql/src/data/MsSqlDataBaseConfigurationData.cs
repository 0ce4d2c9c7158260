/*
 * Holds SQL Server connection settings behind IDataBaseConfigurationData: a version number, the
 * data source and database name, an integrated-security flag, and a user name with its
 * PasswordData.
 */
using welvanix.core.framework.data.database;
using welvanix.core.framework.data.security;

namespace welvanix.core.storages.mssql.data
{
    public sealed class MsSqlDataBaseConfigurationData : IDataBaseConfigurationData
    {
        public long Version { get; set; }
        public string DataBaseSource { get; set; }
        public bool IntegratedSecurity { get; set; }
        public string UserName { get; set; }
        public PasswordData Password { get; set; }
        public string DataBaseName { get; set; }
    }
}

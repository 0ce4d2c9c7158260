/*
 * Supplies the base configuration service with the MS-SQL specifics: the file and service names
 * the settings are stored under, how two configurations are compared, where the version number
 * lives, and how the password moves between the configuration object and a separate password
 * store. The store is keyed by the user name. On load, the stored text is wrapped in PasswordData
 * with the injected certificates, and on save it is turned back into plain text through the same
 * certificates. ClearPasswordPropertyValues removes it from the object. The certificates service
 * is injected at the Load run level, and both the fill and save steps skip their work while it is
 * null.
 */
using System;
using System.Security;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.configuration;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services.configuration;
using welvanix.core.storages.mssql.data;

namespace welvanix.core.storages.mssql.services;

public sealed class MsSqlDataBaseConfigurationService : BaseConfigurationService<MsSqlDataBaseConfigurationData> {
    public const string FileName = "welvanix.mssql.config.json";
    /// <summary>
    /// The MS-SQL execution service looks this configuration up by this name through
    /// rpc.GetFeatureReference.
    /// </summary>
    public const string ServiceName = "welvanix.baseConfiguration.mssql";

    [InjectedService(RunLevel.Load)]
    ICertificates certificates;

    public MsSqlDataBaseConfigurationService(
        string notifyBaseConfigurationChangedMessage, int initializationMilliseconds = 0)
        : base(notifyBaseConfigurationChangedMessage, initializationMilliseconds) {
    }

    public override string BaseConfigurationFileName {
        get { return FileName; }
    }

    public override string BaseConfigurationServiceName {
        get { return ServiceName; }
    }

    /// <summary>
    /// Throws when DataBaseSource, DataBaseName, UserName or Password is null on the current
    /// configuration; Password is also compared after decryption.
    /// </summary>
    protected override bool AreConfigurationsEqual(MsSqlDataBaseConfigurationData currentValue, MsSqlDataBaseConfigurationData newValue) {
        // Source, database name and user name compare ignoring case, so a change only in their
        // case counts as equal and is not treated as a new configuration. The password compares
        // ordinally, so a change only in its case counts as different.
        return currentValue.DataBaseSource.Equals(newValue.DataBaseSource, StringComparison.OrdinalIgnoreCase) &&
            currentValue.DataBaseName.Equals(newValue.DataBaseName, StringComparison.OrdinalIgnoreCase) &&
            currentValue.IntegratedSecurity.Equals(newValue.IntegratedSecurity) &&
            currentValue.UserName.Equals(newValue.UserName, StringComparison.OrdinalIgnoreCase) &&
            currentValue.Password.GetPassword(certificates).Equals(newValue.Password.GetPassword(certificates), StringComparison.Ordinal);
    }

    protected override long GetVersion(MsSqlDataBaseConfigurationData baseConfiguration) {
        return baseConfiguration.Version;
    }

    protected override void SetVersion(ref MsSqlDataBaseConfigurationData baseConfiguration, long version) {
        baseConfiguration.Version = version;
    }

    protected override void FillPasswordPropertyValues(
        ref MsSqlDataBaseConfigurationData baseConfiguration, Func<string, string> getPassword) {
        // Passwords are stored under the user name, so nothing is loaded when there is no user
        // name or no certificate service.
        if (!string.IsNullOrEmpty(baseConfiguration.UserName) && certificates is not null) {
            // When getPassword returns null, the ?. operator skips ToSecureString, and
            // PasswordData is built around null instead of the step being skipped.
            baseConfiguration.Password = new PasswordData(
                certificates, getPassword(baseConfiguration.UserName)?.ToSecureString());
        }
    }

    protected override void SavePasswordPropertyValues(
        MsSqlDataBaseConfigurationData baseConfiguration, Action<string, string> setPassword) {
        if (!string.IsNullOrEmpty(baseConfiguration.UserName) && certificates is not null) {
            // Logs only whether a password is present, never its value.
            LogDiagnostic(baseConfiguration.Password is null ? "baseConfiguration.Password: null" : "baseConfiguration.Password: ***");
            // A null Password still calls setPassword, passing null for that user name.
            setPassword(baseConfiguration.UserName, baseConfiguration.Password?.GetPassword(certificates));
        }
    }

    protected override void ClearPasswordPropertyValues(ref MsSqlDataBaseConfigurationData baseConfiguration) {
        baseConfiguration.Password = null;
    }
}

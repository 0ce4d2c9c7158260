using welvanix.core.configuration.data;
using welvanix.core.configuration.helper;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.userManagement;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.userManagement;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace welvanix.core.configuration.services
{
    /// <summary>
    /// User-Management configuration service.
    /// </summary>
    public sealed class UserManagementConfigurationService : UnitConfigurationService
    {
        #region Const Declaration

        /// <summary>
        /// User management unit name.
        /// </summary>
        public const string UnitName = "User-Management";

        /// <summary>
        /// Administrator group name parameter name.
        /// </summary>
        public const string AdminGroupNameParameterName = "userManagement.adminGroupName";

        /// <summary>
        /// Administrator user name parameter name.
        /// </summary>
        public const string AdminUserNameParameterName = "userManagement.adminUserName";

        #endregion

        #region Private Fields

        /// <summary>
        /// Gets language strings.
        /// </summary>
        [InjectedService(RunLevel.Activate)]
        private ILanguageStrings languageStrings;

        /// <summary>
        /// Gets environment.
        /// </summary>
        [InjectedService(RunLevel.Activate)]
        private IEnvironment environment;

        /// <summary>
        /// Gets domain name translation.
        /// </summary>
        [InjectedService(RunLevel.Activate)]
        private IDomainNameTranslation domainNameTranslation;

        /// <summary>
        /// Gets user management storage.
        /// </summary>
        [InjectedService(RunLevel.Activate)]
        private IUserManagementStorage userManagementStorage;

        /// <summary>
        /// Get current time.
        /// </summary>
        [InjectedService(RunLevel.Activate)]
        private ICurrentTime currentTime;

        #endregion

        #region Private Methods

        /// <summary>
        /// Saves configuration.
        /// </summary>
        /// <param name="configuration">Configuration to save.</param>
        private void saveConfiguration(Dictionary<string, object> configuration)
        {
            // Both names are paired with the host name to build AccountInformationData, whose
            // Name, AccountName, DomainName, IsDomainAccount and IsLocalAccount drive the rest of
            // this method; a missing key throws KeyNotFoundException before anything is changed.
            var adminGroupAccount = new AccountInformationData((string)configuration[AdminGroupNameParameterName], this.environment.HostName);
            var adminUserAccount = new AccountInformationData((string)configuration[AdminUserNameParameterName], this.environment.HostName);

            // Test administrator user account.
            this.testAccountExistence(adminUserAccount.Name);

            // Test administrator group account.
            try
            {
                // Try to access the group.
                this.testAccountExistence(adminGroupAccount.Name);
            }
            catch
            {
                // If the adminstrator group is a domain account and can't be found, it is an error.
                if (adminGroupAccount.IsDomainAccount)
                {
                    // Rethrows the original lookup exception, so TestAndSaveConfiguration reports
                    // its message for both parameters; no group has been created at this point.
                    throw;
                }

                // If account does not exist and is a local account, create the account.
                if (UnixAccounts.IsUnix)
                {
                    // On Unix the missing local group is created through UnixAccounts by
                    // AccountName rather than the full Name.
                    UnixAccounts.AddGroup(adminGroupAccount.AccountName);
                }
                else
                using (var computer = new DirectoryEntry("WinNT://.,Computer"))
                {
                    // On Windows the group is added as a child of the local machine's WinNT
                    // computer entry, and nothing is written until CommitChanges.
                    using (var newGroup = computer.Children.Add(adminGroupAccount.AccountName, "group"))
                    {
                        // The description is set through the ADSI Put method before the commit, so
                        // the group is created with it in one step.
                        newGroup.Invoke("Put", "Description", "Group for all users and domain groups who can use the CARO application as an administrator.");
                        newGroup.CommitChanges();
                    }
                }
            }

            // If administrator group is a local account, then add the administrator user account to the group.
            if (adminGroupAccount.IsLocalAccount)
            {
                // Membership is changed only for a local group; a domain group's membership is not
                // touched here, and a local user with a domain group is rejected below.
                if (UnixAccounts.IsUnix)
                {
                    // On Unix the user is added by AccountName with no prior membership check,
                    // unlike the Windows path below.
                    UnixAccounts.AddGroupMember(adminGroupAccount.AccountName, adminUserAccount.AccountName);
                }
                else
                using (var localAdministratorsGroup = new DirectoryEntry("WinNT://./" + adminGroupAccount.AccountName + ",group"))
                {
                    // ADSI's Members method returns an untyped COM collection, and each raw item
                    // is wrapped in a DirectoryEntry below.
                    var members = (System.Collections.IEnumerable)localAdministratorsGroup.Invoke("Members", new object[0]);

                    // Stays false unless some member's path matches the user, and that decides
                    // whether Add is invoked.
                    var isUserInGroup = false;
                    foreach (var member in members)
                    {
                        // A member that cannot be wrapped or read is skipped by the empty catch,
                        // so one unreadable entry does not stop the scan.
                        try
                        {
                            using (var o = new DirectoryEntry(member))
                            {
                                var path = o.Path;
                                // prefixIndex is -1 when Path is null or has no scheme separator,
                                // and the check below rejects that.
                                var prefixIndex = path?.IndexOf("://") ?? -1;
                                if ((string.IsNullOrEmpty(path) == false) && (prefixIndex > 0))
                                {
                                    if (path.Replace("/", "\\").Substring(prefixIndex + 3).Equals(adminUserAccount.Name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        isUserInGroup = true;
                                        // Breaking leaves the using block, which disposes the
                                        // member entry, and ends the scan at the first match.
                                        break;
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (!isUserInGroup)
                    {
                        localAdministratorsGroup.Invoke("Add", "WinNT://" + (adminUserAccount.IsDomainAccount ? getNetBiosDomainName(adminUserAccount.DomainName) : this.environment.HostName) + "/" + adminUserAccount.AccountName + ",user");
                        localAdministratorsGroup.CommitChanges();
                    }
                }
            }
            else if (adminUserAccount.IsLocalAccount)
            {
                // A domain group with a local user is refused with a localized message naming both
                // accounts; the storage has not been touched yet.
                throw new Exception(this.languageStrings.GetLanguageString(ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminGroupNameErrorNoLocalMemberOfDomainGroup.ToLanguageString(adminUserAccount.Name, adminGroupAccount.Name), CultureInfo.CurrentUICulture));
            }

            // First throws InvalidOperationException if storage has no read-only role named
            // exactly "Administrator", which aborts the save after the directory changes above
            // have already been made.
            var adminRole = this.userManagementStorage.GetAllAccountRoles().First((role) => role.IsReadOnly && (role.Name == "Administrator"));

            // Looks for an existing, non-deleted group-type account with the group's full Name;
            // user accounts of the same name are ignored.
            var adminGroup = this.userManagementStorage.GetAccounts(adminGroupAccount.Name).FirstOrDefault((a) => (!a.AccountInformation.IsDeleted) && ((a.AccountInformation.Type == AccountType.ExternalDomainGroup) || (a.AccountInformation.Type == AccountType.ExternalServerGroup) || (a.AccountInformation.Type == AccountType.InternalGroup)));
            if (adminGroup == null)
            {
                // The new storage account holds only the administrator role and is stamped with
                // the current UTC time. It is typed as a server group for a local name and as a
                // domain group otherwise.
                adminGroup = this.userManagementStorage.AddAccount(adminGroupAccount.Name, string.Empty, new[] { adminRole.Id }, this.currentTime.GetCurrentUtcTime(), true, adminGroupAccount.IsLocalAccount ? AccountType.ExternalServerGroup : AccountType.ExternalDomainGroup, string.Empty);
            }
            else
            {
                // Records whether reactivation or role assignment changed the account, so
                // UpdateAccount is called only when something changed.
                var accoutModified = false;
                if (!adminGroup.AccountInformation.IsActive)
                {
                    adminGroup.AccountInformation.IsActive = true;
                    accoutModified = true;
                }

                if (!adminGroup.AccountInformation.Roles.Any((role) => role.Id == adminRole.Id))
                {
                    // The role is appended through Add's return value, which replaces the Roles
                    // property.
                    adminGroup.AccountInformation.Roles = adminGroup.AccountInformation.Roles.Add(adminRole);
                    accoutModified = true;
                }

                if (accoutModified)
                {
                    this.userManagementStorage.UpdateAccount(adminGroup, string.Empty);
                }
            }

            // Deactivates each other active, non-deleted InternalUser, ExternalServerGroup or
            // ExternalDomainGroup account holding the administrator role; InternalGroup accounts
            // are not matched, so they keep their state.
            foreach (var a in this.userManagementStorage.GetAllAccounts().Where((a) =>
                (a.AccountInformation.IsActive) &&
                (!a.AccountInformation.IsDeleted) &&
                (a.AccountInformation.Id != adminGroup.AccountInformation.Id) &&
                (
                    (a.AccountInformation.Type == AccountType.InternalUser) ||
                    (a.AccountInformation.Type == AccountType.ExternalServerGroup) ||
                    (a.AccountInformation.Type == AccountType.ExternalDomainGroup)
                ) &&
                (a.AccountInformation.Roles.Any((r) => r.Id == adminRole.Id))).Select((a) =>
            {
                // The Select flips IsActive on each match, and ToArray runs it for all matches
                // before the first UpdateAccount, so storage is not written while GetAllAccounts
                // is still being enumerated.
                a.AccountInformation.IsActive = false;
                return a;
            }).ToArray())
            {
                // Each deactivated account is persisted on its own, so a failure partway leaves
                // the earlier updates already saved.
                this.userManagementStorage.UpdateAccount(a, string.Empty);
            }
        }

        /// <summary>
        /// Tests current configuration.
        /// </summary>
        /// <returns>Details about errors detected in the configuration or null if no error has been detected.</returns>
        private Dictionary<string, LanguageStringData> testCurrentConfiguration()
        {
            // Null means no error for that parameter, and both keys are always returned so callers
            // see each one even when it passes.
            LanguageStringData adminGroupErrors = null;
            LanguageStringData adminUserErrors = null;

            // Checks what storage and the directories report now rather than the values just
            // passed in, so a save that did not take effect shows up as a missing value.
            var currentConfigurationValues = LoadCurrentConfiguration();

            // Only presence and non-emptiness are checked here; account existence is left to the
            // parameter validators.
            if ((currentConfigurationValues.ContainsKey(AdminGroupNameParameterName) == false) || string.IsNullOrEmpty((string)currentConfigurationValues[AdminGroupNameParameterName]))
            {
                adminGroupErrors = ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminGroupNameErrorNoAdminGroupConfigured.ToLanguageString();
            }

            // LoadCurrentConfiguration omits the user key when no member could be resolved, e.g.
            // an empty local group or a failed LDAP query, and that produces this error.
            if ((currentConfigurationValues.ContainsKey(AdminUserNameParameterName) == false) || string.IsNullOrEmpty((string)currentConfigurationValues[AdminUserNameParameterName]))
            {
                adminUserErrors = ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminUserNameErrorNoAdminUserConfigured.ToLanguageString();
            }

            return new Dictionary<string, LanguageStringData>
            {
                { AdminGroupNameParameterName, adminGroupErrors },
                { AdminUserNameParameterName, adminUserErrors },
            };
        }

        /// <summary>
        /// Test account existence.
        /// </summary>
        /// <param name="accountName">Account name to test existence for.</param>
        /// <exception cref="ArgumentException">Account name is not valid.</exception>
        /// <exception cref="IdentityNotMappedException">Account could not be found due to be not registered.</exception>
        /// <exception cref="COMException">Account could not be found due to host or domain could not be contacted.</exception>
        private void testAccountExistence(string accountName)
        {
            // On Unix the check is left entirely to UnixAccounts.TestExistence, whose exception
            // signals a missing account.
            if (UnixAccounts.IsUnix)
            {
                UnixAccounts.TestExistence(accountName);
                return;
            }

            var ntaccount = new NTAccount(accountName);
            // Translating to a SecurityIdentifier forces a lookup; the SID itself is discarded,
            // and only a thrown exception matters.
            ntaccount.Translate(typeof(SecurityIdentifier));
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets unit's parameters.
        /// </summary>
        public override Dictionary<string, ConfigurationParameterData> Parameters { get; }

        #endregion

        #region Configuration Service Implementation

        /// <inheritdoc/>
        public override int Order { get; } = 30;

        /// <inheritdoc/>
        public override string Name { get; } = UnitName;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserManagementConfigurationService" /> class.
        /// </summary>
        public UserManagementConfigurationService()
        {
            // Parameters is built once per instance, and the validator lambdas capture this, so
            // they reach environment only when they are invoked.
            this.Parameters = new Dictionary<string, ConfigurationParameterData>
            {
                {
                    AdminGroupNameParameterName, new ConfigurationParameterData
                    {
                        Name = AdminGroupNameParameterName,
                        Label = ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminGroupNameLabel.ToLanguageString(),
                        Description = ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminGroupNameDescription.ToLanguageString(),
                        HideInputValue = false,
                        DataType = typeof(string),
                        Validator = (value, configuration) =>
                        {
                            // Any exception from the lookup, including one for an invalid name,
                            // counts as a failed lookup.
                            try
                            {
                                // Try to request information for the account.
                                this.testAccountExistence((string)value);

                                // If succeeded, the account is valid. Return null.
                                return null;
                            }
                            catch
                            {
                                // A missing local group is accepted (null) because
                                // saveConfiguration creates it; only a domain group that cannot be
                                // found is reported, with the value placed in the message.
                                var ai = new AccountInformationData((string)value, this.environment.HostName);

                                // If request failed and the account is a domain account, the account is not valid.
                                return ai.IsDomainAccount ? ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminGroupNameErrorNoAdminGroupExist.ToLanguageString(value) : null;
                            }
                        },
                        ConvertFromString = value => value,
                        ConvertToString = value => (string)value,
                    }
                },
                {
                    AdminUserNameParameterName, new ConfigurationParameterData
                    {
                        Name = AdminUserNameParameterName,
                        Label = ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminUserNameLabel.ToLanguageString(),
                        Description = ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminUserNameDescription.ToLanguageString(),
                        HideInputValue = false,
                        DataType = typeof(string),
                        Validator = (value, configuration) =>
                        {
                            // The user must exist in every case, since saveConfiguration never
                            // creates it, so any lookup exception returns the localized error.
                            try
                            {
                                // Try to request information for the account.
                                this.testAccountExistence((string)value);

                                // If succeeded, the account is valid. Return null.
                                return null;
                            }
                            catch
                            {
                                // If request failed, the account is not valid.
                                return ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminUserNameErrorNoAdminUserExist.ToLanguageString(value);
                            }
                        },
                        ConvertFromString = value => value,
                        ConvertToString = value => (string)value,
                    }
                },
            };
        }

        /// <inheritdoc/>
        public override Dictionary<string, object> CreateDefaultConfiguration() => new Dictionary<string, object>
        {
            { AdminGroupNameParameterName, this.environment.HostName + "\\CARO-Administrators" },
            { AdminUserNameParameterName, this.environment.UserDomainName + "\\" + this.environment.UserName },
        };

        /// <inheritdoc/>
        public override Dictionary<string, object> LoadCurrentConfiguration()
        {
            // Keys are added only when a value was found, so the result can hold zero, one or both
            // parameters and callers must test ContainsKey.
            var result = new Dictionary<string, object>();
            string adminGroup = null;
            string adminUser = null;

            // Same role lookup as saveConfiguration; First throws if the role is missing, and
            // TestCurrentConfiguration turns that into its fixed message.
            var adminRole = this.userManagementStorage.GetAllAccountRoles().First((role) => role.IsReadOnly && (role.Name == "Administrator"));

            // Only active, non-deleted group-type accounts with the administrator role are
            // candidates; users holding the role are never reported as the group.
            var administratorAccounts = this.userManagementStorage.GetAllAccounts()
                .Where((a) =>
                    (a.AccountInformation.IsActive) &&
                    (a.AccountInformation.IsDeleted == false) &&
                    (a.AccountInformation.Roles.Any((r) => r.Id == adminRole.Id)) &&
                    (
                        (a.AccountInformation.Type == AccountType.InternalGroup) ||
                        (a.AccountInformation.Type == AccountType.ExternalServerGroup) ||
                        (a.AccountInformation.Type == AccountType.ExternalDomainGroup)
                    )
                )
                .ToArray();

            // The loop stops at the first local group that has a member; a domain group does not
            // break, so a later candidate can overwrite its values.
            foreach (var administratorAccount in administratorAccounts)
            {
                // Stored names are re-parsed with the host name to choose the local or domain
                // branch, and an account that is neither is skipped.
                var ai = new AccountInformationData(administratorAccount.AccountInformation.Name, this.environment.HostName);
                if (ai.IsLocalAccount)
                {
                    // Copy the administrators group settings.
                    if (UnixAccounts.IsUnix)
                    {
                        // On Unix the first listed member becomes the user, prefixed with the host
                        // name; a group with no members moves on to the next candidate.
                        var firstMember = UnixAccounts.GetGroupMembers(ai.AccountName).FirstOrDefault();
                        if (firstMember != null)
                        {
                            adminGroup = ai.Name;
                            adminUser = this.environment.HostName + "\\" + firstMember;
                            break;
                        }
                        // continue skips the Windows directory code below.
                        continue;
                    }

                    using (var localAdministratorsGroup = new DirectoryEntry("WinNT://./" + ai.AccountName + ",group"))
                    {
                        // Only the first ADSI member is read, so other members do not affect the
                        // result.
                        var members = (System.Collections.IEnumerable)localAdministratorsGroup.Invoke("Members", new object[0]);
                        var firstAdministratorAccount = members.Cast<object>().FirstOrDefault();
                        if (firstAdministratorAccount != null)
                        {
                            using (var administratorAccountDirectoryEntry = new DirectoryEntry(firstAdministratorAccount))
                            {
                                adminGroup = ai.Name;
                                adminUser = administratorAccountDirectoryEntry.Path.Replace("WinNT://", string.Empty).Replace("/", "\\");
                                break;
                            }
                        }
                    }
                }
                else if (ai.IsDomainAccount)
                {
                    // Any LDAP or domain-translation failure is logged and this group is skipped,
                    // leaving values from earlier candidates untouched.
                    try
                    {
                        using (var searchRoot = new DirectoryEntry("LDAP://DC=" + this.getFullQualifiedDomainName(ai.DomainName).Replace(".", ",DC=")))
                        {
                            using (var searcher = new DirectorySearcher(searchRoot))
                            {
                                // Backslash, asterisk, parentheses and NUL are replaced with LDAP
                                // filter hex escapes before matching on cn. Backslash is escaped
                                // first, so the backslashes added by the later replacements are
                                // not escaped again.
                                searcher.Filter = "(cn=" + ai.AccountName.Replace("\\", "\\5C").Replace("*", "\\2A").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00") + ")";
                                // Only the member attribute is needed, and FindOne returns null
                                // when no object matches.
                                searcher.PropertiesToLoad.Add("member");

                                var searchResult = searcher.FindOne();

                                if (searchResult != null)
                                {
                                    using (var accountDirectoryEntry = searchResult.GetDirectoryEntry())
                                    {
                                        // Takes the first distinguished name in member; an empty
                                        // or missing attribute leaves the user unset for this
                                        // group.
                                        var accountDistinguishedName = accountDirectoryEntry.Properties["member"].Cast<object>().FirstOrDefault()?.ToString();
                                        if (string.IsNullOrEmpty(accountDistinguishedName) == false)
                                        {
                                            using (var accountDirectoryEntry2 = new DirectoryEntry("LDAP://" + accountDistinguishedName))
                                            {
                                                var accountDirectoryName = accountDirectoryEntry2.Path;
                                                accountDirectoryName = accountDirectoryName.Substring(accountDirectoryName.IndexOf(",DC=", StringComparison.OrdinalIgnoreCase) + 1);
                                                // The replacements turn that into
                                                // "corp.example.com", and the user becomes its
                                                // NetBIOS name plus the last samAccountName value,
                                                // e.g. "CORP\jdoe"; an unknown domain throws and is
                                                // logged below.
                                                adminUser = this.getNetBiosDomainName(accountDirectoryName.Replace(",DC=", ".").Replace("DC=", string.Empty)) + "\\" + accountDirectoryEntry2.Properties["samAccountName"].Cast<object>().LastOrDefault();
                                                adminGroup = ai.Name;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The whole exception, not just its message, is logged together with the
                        // domain name.
                        this.LogError(string.Format("Failed to request information from domain {0}: {1}", ai.DomainName, ex));
                    }
                }
            }

            // If no candidate yielded a member, the first administrator group's stored name is
            // still reported, so the group key can appear without a user key.
            if (string.IsNullOrEmpty(adminGroup))
            {
                adminGroup = administratorAccounts.FirstOrDefault()?.AccountInformation.Name;
            }

            if (string.IsNullOrEmpty(adminGroup) == false)
            {
                result.Add(AdminGroupNameParameterName, adminGroup);
            }

            if (string.IsNullOrEmpty(adminUser) == false)
            {
                result.Add(AdminUserNameParameterName, adminUser);
            }

            return result;
        }

        /// <inheritdoc/>
        public override SummaryData[] GetSummary(Dictionary<string, object> configuration)
        {
            AccountInformationData adminGroupAi;
            // A missing or empty group value becomes null, so the summary shows the not-configured
            // text instead of throwing.
            adminGroupAi = configuration.TryGetValue(AdminGroupNameParameterName, out var adminGroupObj) && string.IsNullOrEmpty((string)adminGroupObj) == false
                ? new AccountInformationData((string)adminGroupObj, this.environment.HostName)
                : null;

            AccountInformationData adminUserAi;
            adminUserAi = configuration.TryGetValue(AdminUserNameParameterName, out var adminUserObj) && string.IsNullOrEmpty((string)adminUserObj) == false
                ? new AccountInformationData((string)adminUserObj, this.environment.HostName)
                : null;

            return new[]
            {
                new SummaryData
                {
                    // The group line tells domain groups from local ones; the user line needs both
                    // values, so a user without a group is shown as not configured.
                    Name = ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminGroupNameLabel.ToLanguageString(),
                    Value = adminGroupAi == null
                        ? ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminGroupNameErrorNoAdminGroupConfigured.ToLanguageString()
                        : adminGroupAi.IsDomainAccount
                            ? ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminGroupNameSummaryDomain.ToLanguageString(adminGroupAi.Name)
                            : ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminGroupNameSummaryLocal.ToLanguageString(adminGroupAi.Name),
                },
                new SummaryData
                {
                    Name = ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminUserNameLabel.ToLanguageString(),
                    Value = (adminUserAi == null) || (adminGroupAi == null)
                        ? ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminUserNameErrorNoAdminUserConfigured.ToLanguageString()
                        : ConfigurationLanguageStringResourceService.ConfigurationUserManagementAdminUserNameSummary.ToLanguageString(adminUserAi.Name, adminGroupAi.Name),
                }
            };
        }

        /// <inheritdoc/>
        public override bool AreConfigurationsEqual(Dictionary<string, object> config1, Dictionary<string, object> config2) =>
            config1.ContainsKey(AdminGroupNameParameterName) &&
            config2.ContainsKey(AdminGroupNameParameterName) &&
            config1.ContainsKey(AdminUserNameParameterName) &&
            config2.ContainsKey(AdminUserNameParameterName) &&
            string.Equals((string)config1[AdminGroupNameParameterName], (string)config2[AdminGroupNameParameterName]) &&
            string.Equals((string)config1[AdminUserNameParameterName], (string)config2[AdminUserNameParameterName]);

        /// <inheritdoc/>
        public override Dictionary<string, LanguageStringData> TestCurrentConfiguration(Action<TimeSpan> testProgress)
        {
            // Any exception, e.g. the administrator role lookup failing while storage is not
            // ready, is logged and replaced by one fixed message for both parameters; testProgress
            // is not used.
            try
            {
                return this.testCurrentConfiguration();
            }
            catch (Exception ex)
            {
                this.LogError(ex.Message);
                return new Dictionary<string, LanguageStringData>
                {
                    { AdminGroupNameParameterName, "This setting requires the database configuration to be completed.".ToLanguageString() },
                    { AdminUserNameParameterName, "This setting requires the database configuration to be completed.".ToLanguageString() },
                };
            }
        }

        /// <inheritdoc/>
        public override Dictionary<string, LanguageStringData> TestAndSaveConfiguration(Dictionary<string, object> configuration, Action<TimeSpan> testProgress)
        {
            Dictionary<string, object> currentConfiguration;
            try
            {
                currentConfiguration = this.LoadCurrentConfiguration();
            }
            catch
            {
                // A failed load counts as no current configuration, which forces a save and
                // disables the restore step below.
                currentConfiguration = new Dictionary<string, object>();
            }

            Dictionary<string, LanguageStringData> result;
            try
            {
                // Only save the configuration if it has changed.
                if (this.AreConfigurationsEqual(currentConfiguration, configuration) == false)
                {
                    // AreConfigurationsEqual is false whenever either dictionary lacks a key, and
                    // it compares values case-sensitively, so an empty current configuration or a
                    // change in letter case alone triggers a full save.
                    this.saveConfiguration(configuration);
                }

                // Re-reads the stored state after saving, so the errors reflect what storage and
                // the directories now report.
                result = this.testCurrentConfiguration();
            }
            catch (Exception ex)
            {
                // A save or test exception returns its message for both parameters and skips the
                // restore, so anything written before the failure stays in place.
                this.LogError(ex.Message);
                return new Dictionary<string, LanguageStringData>
                {
                    { AdminGroupNameParameterName, ex.Message.ToLanguageString() },
                    { AdminUserNameParameterName, ex.Message.ToLanguageString() },
                };
            }

            // Restore old configuration, if the new one could not be saved.
            if (this.AreConfigurationsEqual(currentConfiguration, configuration) == false)
            {
                // Restoring runs only when a save was attempted and at least one parameter still
                // reports an error; exceptions from the restore itself propagate to the caller.
                if (result.Values.Any((s) => s != null) && currentConfiguration.ContainsKey(AdminGroupNameParameterName) && currentConfiguration.ContainsKey(AdminUserNameParameterName))
                {
                    // An earlier configuration that lacks either key has nothing to restore.
                    this.saveConfiguration(currentConfiguration);
                }
            }

            // The returned errors describe the rejected configuration even when the earlier one
            // has been restored.
            return result;
        }

        #endregion

        /// <summary>
        /// Gets the full qualified domain name for the given domain name.
        /// </summary>
        /// <param name="netBiosOrFullQualifiedDomainName">Net bios or fully qualified domain name to get full qualified domain name for.</param>
        /// <returns>Full qualified domain name for the given domain.</returns>
        /// <exception cref="ArgumentException">Domain name unknown.</exception>
        private string getFullQualifiedDomainName(string netBiosOrFullQualifiedDomainName) =>
            this.domainNameTranslation.GetFullQualifiedDomainName(netBiosOrFullQualifiedDomainName) ?? throw new ArgumentException("Domain name " + netBiosOrFullQualifiedDomainName + " unknown");

        /// <summary>
        /// Gets the net bios domain name for the given domain name.
        /// </summary>
        /// <param name="netBiosOrFullQualifiedDomainName">Net bios or fully qualified domain name to get net bios domain name for.</param>
        /// <returns>Net bios domain name for the given domain.</returns>
        /// <exception cref="ArgumentException">Domain name unknown.</exception>
        private string getNetBiosDomainName(string netBiosOrFullQualifiedDomainName) =>
            this.domainNameTranslation.GetNetBiosDomainName(netBiosOrFullQualifiedDomainName) ?? throw new ArgumentException("Domain name " + netBiosOrFullQualifiedDomainName + " unknown");
    }
}

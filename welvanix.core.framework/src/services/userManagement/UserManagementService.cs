/*
 * Manages user accounts and login sessions on top of injected storage, hashing, certificate, clock
 * and configuration services, and registers itself as an RPC feature when loaded. Account edits
 * load an account from storage, check that it exists and is not deleted, change flags, roles or
 * the password hash on the loaded object, and write it back with UpdateAccount. Password logins
 * compare a hash of the given password with the stored hash of an internal user. Windows and SSO
 * logins collect group references, add local groups that contain the user or one of those groups,
 * and turn the names into role ids through stored external accounts. Each successful login creates
 * a session that expires at getValidTime, and GetToken and RefreshToken re-check the account
 * through createSessionUserToken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.constants.userManagement;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.userManagement;

namespace welvanix.core.framework.services.userManagement
{
    public sealed class UserManagementService : Service, IUserManagement, IFeature
    {
        /// <summary>
        /// hashing and rpcFeatureRegistration are the only fields marked for the Load run level;
        /// all the others use Startup.
        /// </summary>
        [attributes.InjectedService(constants.services.RunLevel.Load)]
        private IHashing hashing;

        [attributes.InjectedService(constants.services.RunLevel.Startup)]
        private IEnvironment environment;

        [attributes.InjectedService(constants.services.RunLevel.Startup)]
        private IUserManagementStorage userManagementStorage;

        [attributes.InjectedService(constants.services.RunLevel.Startup)]
        private IUserSessionStorage userSessionStorage;

        [attributes.InjectedService(constants.services.RunLevel.Startup)]
        private ICertificates certificates;

        [attributes.InjectedService(constants.services.RunLevel.Startup)]
        private ICurrentTime currentTime;

        [attributes.InjectedService(constants.services.RunLevel.Startup)]
        private IApplicationConfiguration applicationConfiguration;

        /// <summary>
        /// Used by Load to publish this instance under the RPC feature name
        /// "welvanix.userManagement".
        /// </summary>
        [attributes.InjectedService(constants.services.RunLevel.Load)]
        private IRpcFeatureRegistration rpcFeatureRegistration;

        /// <summary>
        /// Stores an active internal user with an empty second string, the current UTC time and the
        /// hash of the given password, and returns only the id of the created account.
        /// </summary>
        public int AddAccount(string userName, PasswordData password, int[] roleIds)
        {
            return this.userManagementStorage
                .AddAccount(userName, string.Empty, roleIds, this.currentTime.GetCurrentUtcTime(),
                    true, AccountType.InternalUser,
                    password.GetHash(this.hashing, this.certificates)).AccountInformation.Id;
        }

        /// <summary>
        /// Soft delete: the record stays in storage with IsDeleted set and a deletion time. The
        /// existing hash is passed back so the password is unchanged. Deleting an already deleted
        /// account overwrites its Deleted time.
        /// </summary>
        public bool DeleteAccount(int accountId)
        {
            var account = this.userManagementStorage.GetAccount(accountId);
            if (account == null)
                throw new ArgumentException("accountId");
            account.AccountInformation.IsDeleted = true;
            account.AccountInformation.Deleted = this.currentTime.GetCurrentUtcTime();
            return this.userManagementStorage.UpdateAccount(account, account.PasswordHash);
        }

        /// <summary>
        /// A missing id raises ArgumentException and a deleted account raises
        /// UnauthorizedAccessException, so deleted accounts cannot be reactivated this way.
        /// </summary>
        public bool ActivateAccount(int accountId)
        {
            var account = this.userManagementStorage.GetAccount(accountId);
            if (account == null)
                throw new ArgumentException("accountId");
            if (account.AccountInformation.IsDeleted)
                throw new UnauthorizedAccessException("Account deleted");
            account.AccountInformation.IsActive = true;
            return this.userManagementStorage.UpdateAccount(account, account.PasswordHash);
        }

        /// <summary>
        /// Same checks as ActivateAccount; only the IsActive flag differs.
        /// </summary>
        public bool DeactivateAccount(int accountId)
        {
            var account = this.userManagementStorage.GetAccount(accountId);
            if (account == null)
                throw new ArgumentException("accountId");
            if (account.AccountInformation.IsDeleted)
                throw new UnauthorizedAccessException("Account deleted");
            account.AccountInformation.IsActive = false;
            return this.userManagementStorage.UpdateAccount(account, account.PasswordHash);
        }

        /// <summary>
        /// Role ids are resolved through storage before the account is looked up, so the storage
        /// alone decides how unknown or duplicate ids are handled. The resolved list replaces the
        /// account's roles rather than adding to them.
        /// </summary>
        public bool SetAccountRoles(int accountId, int[] roleIds)
        {
            var roles = this.userManagementStorage.GetAccountRoles(roleIds);
            var account = this.userManagementStorage.GetAccount(accountId);
            if (account == null)
                throw new ArgumentException("accountId");
            if (account.AccountInformation.IsDeleted)
                throw new UnauthorizedAccessException("Account deleted");
            account.AccountInformation.Roles = roles;
            return this.userManagementStorage.UpdateAccount(account, account.PasswordHash);
        }

        /// <summary>
        /// Checks run in order: existence, internal type, not deleted, then old password. A wrong
        /// old password raises a plain Exception, and the stored hash stays unchanged.
        /// </summary>
        public bool SetAccountPassword(int accountId, PasswordData oldPassword, PasswordData newPassword)
        {
            var account = this.userManagementStorage.GetAccount(accountId);
            if (account == null)
                throw new ArgumentException("accountId");
            if (account.AccountInformation.Type != AccountType.InternalUser)
                throw new ArgumentException("Password changes are only allowed on internal user accounts");
            if (account.AccountInformation.IsDeleted)
                throw new UnauthorizedAccessException("Account deleted");
            if (!oldPassword.GetHash(this.hashing, this.certificates)
                    .Equals(account.PasswordHash))
                throw new Exception("Old password does not match");
            account.PasswordHash = newPassword.GetHash(this.hashing, this.certificates);
            return this.userManagementStorage.UpdateAccount(account, account.PasswordHash);
        }

        /// <summary>
        /// Several stored accounts may share a name. The first one not deleted is preferred, with
        /// the first of all as fallback. For example, if both accounts named "x" are deleted, the
        /// caller gets "User deleted" rather than an unknown-name error.
        /// </summary>
        public UserTokenData LoginUser(string userName, PasswordData password, string hostName)
        {
            if (string.IsNullOrEmpty(userName))
                throw new ArgumentException("userName");
            var accounts = this.userManagementStorage.GetAccounts(userName);
            var account = accounts.FirstOrDefault(u => !u.AccountInformation.IsDeleted) ??
                          accounts.FirstOrDefault();
            if (account == null)
                throw new ArgumentException("userName");
            if (account.AccountInformation.IsDeleted)
                throw new UnauthorizedAccessException("User deleted");
            if (!account.AccountInformation.IsActive)
                throw new UnauthorizedAccessException("User not active");
            if (account.AccountInformation.Type != AccountType.InternalUser)
                throw new ArgumentException("Login with password are only allowed with internal user accounts");
            if (!password.GetHash(this.hashing, this.certificates)
                    .Equals(account.PasswordHash))
                throw new Exception("Wrong password");
            return new UserTokenData
            {
                UserInformation = account.AccountInformation,
                Session = this.userSessionStorage.AddSession(account.AccountInformation.Id, hostName,
                    this.getValidTime())
            };
        }

        /// <summary>
        /// The impersonation logon type is read from "loginTypes.loginWindowsUser", defaulting to
        /// "Network". The using block keeps the impersonation scope open until LoginSso returns, so
        /// both the group lookup and the SSO login run inside it.
        /// </summary>
        public UserTokenData LoginWindowsUser(string userName, PasswordData password, string hostName)
        {
            try
            {
                var networkType = LoginTypes.ToLoginType(
                    this.applicationConfiguration.GetValue("loginTypes.loginWindowsUser", "Network"));
                using (this.ServiceManager.GetFeature<IThreadImpersonation>()
                           .Impersonate(userName, password.GetPassword(this.certificates), networkType))
                {
                    // On Unix the thread keeps its identity: the user's groups are those of /etc/group that list the user.
                    var groupAccountReferences = this.environment.IsUnixPlatform ? System.IO.File.ReadLines("/etc/group").Select(line => line.Split(':'))
                        .Where(fields => fields[3].Split(',').Contains(new AccountInformationData(userName, this.environment.HostName).AccountName))
                        .Select(fields => new AccountReferenceData { Id = new AccountInformationData(fields[0], this.environment.HostName).Name, Type = AccountReferenceTypes.NameType }).ToArray() : WindowsIdentity.GetCurrent()
                        .Groups?.OfType<SecurityIdentifier>().Select(sid => new AccountReferenceData
                            { Id = sid.ToString(), Type = AccountReferenceTypes.SidType })
                        .ToArray() ?? Array.Empty<AccountReferenceData>();
                    // On Windows the groups come from the current identity's token as SID
                    // references. A null Groups collection gives an empty array, so LoginSso then
                    // relies on the user's own name and any matching local groups.
                    return this.LoginSso(userName, groupAccountReferences, hostName);
                }
            }
            catch (Exception e)
            {
                // Logs the message, then rethrows with the original stack, so callers still see
                // the impersonation or login failure.
                this.LogError(e.Message);
                throw;
            }
        }

        public UserTokenData LoginSso(string userName, AccountReferenceData[] groupAccountReferences, string hostName)
        {
            // Group names collected here are used only to match members of local groups below;
            // they are not used for role lookup.
            var allGroups = new List<AccountInformationData>();
            foreach (var groupReference in groupAccountReferences)
            {
                switch (groupReference.Type)
                {
                    case AccountReferenceTypes.NameType:
                        allGroups.Add(new AccountInformationData(groupReference.Id, this.environment.HostName));
                        break;
                    case AccountReferenceTypes.SidType:
                        try
                        {
                            // A SID is translated to its account name. A SID that cannot be
                            // translated is logged and skipped without ending the login.
                            var ntAccount =
                                (NTAccount)new SecurityIdentifier(groupReference.Id).Translate(typeof(NTAccount));
                            allGroups.Add(new AccountInformationData(ntAccount.ToString(), this.environment.HostName));
                        }
                        catch (Exception e)
                        {
                            this.LogWarning("Failed to process user membership to group " + groupReference.Id +
                                            ": " + e.Message);
                        }

                        break;
                    default:
                        // Reference types other than name and SID are logged and ignored.
                        this.LogWarning(string.Format("Account reference type {0} for {1} not supported. Will be ignored!", groupReference.Type, groupReference.Id));
                        break;
                }
            }
            // Candidates are stored external users and groups whose names, parsed against this
            // host name, are local accounts. Only these local groups are enumerated through the
            // WinNT provider.
            var localAdministratorsGroupReferences = this.userManagementStorage.GetAllAccounts()
                .Where(account => (account.AccountInformation.Type == AccountType.ExplicitExternalUser || account.AccountInformation.Type == AccountType.ExternalServerGroup || account.AccountInformation.Type == AccountType.ExternalGroup))
                .Select(account => new AccountInformationData(account.AccountInformation.Name, this.environment.HostName)).Where(account => account.IsLocalAccount)
                .ToArray();
            // The user's name is parsed the same way, giving the DomainName and AccountName used
            // to match member paths.
            var loggedOnUserInformation = new AccountInformationData(userName, this.environment.HostName);
            foreach (var localAdministratorsGroupReference in localAdministratorsGroupReferences)
            {
                try
                {
                    using (var group = new DirectoryEntry("WinNT://./" +
                                                          localAdministratorsGroupReference.AccountName + ",group"))
                    {
                        foreach (var member in ((IEnumerable)group.Invoke("Members")).Cast<object>())
                        {
                            using (var memberDirectoryEntry = new DirectoryEntry(member))
                            {
                                var memberPath = memberDirectoryEntry.Path;
                                // A member matches when its path ends, ignoring case, with "://" +
                                // domain + "/" + account, either for the user or for any collected
                                // group. For example, DomainName "D" and AccountName "u" give the
                                // suffix "://D/u".
                                if ((!string.IsNullOrEmpty(memberPath) &&
                                     memberPath.EndsWith("://" + loggedOnUserInformation.DomainName + "/" +
                                                        loggedOnUserInformation.AccountName,
                                         StringComparison.OrdinalIgnoreCase)) ||
                                    allGroups.Any(groupAccount => memberPath != null && memberPath.EndsWith(
                                                                      "://" + groupAccount.DomainName + "/" +
                                                                      groupAccount.AccountName,
                                                                      StringComparison.OrdinalIgnoreCase)))
                                {
                                    // The local group joins the reference list as a name
                                    // reference, so the role lookup below includes it. One match
                                    // is enough, so the scan of this group's members stops.
                                    groupAccountReferences =
                                        groupAccountReferences.Add(
                                            localAdministratorsGroupReference.Name
                                                .ToAccountReference(AccountReferenceTypes.NameType));
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure on one local group is logged, and the other local groups are still
                    // checked.
                    this.LogWarning("Failed to process local group " +
                                    localAdministratorsGroupReference.Name + " for login user " + userName + ": " +
                                    e.Message);
                }
            }

            var welvanixRoleIds = new List<int>();
            WelvanixAccountData userAccount;
            // The user's own account is looked up first. Its out value decides below whether a new
            // account is created or the existing one is updated.
            welvanixRoleIds.AddRange(getAccountRoleIds(userName, out userAccount));
            foreach (var groupAccountReference in groupAccountReferences)
            {
                // Every reference is looked up by its Id. SID references are also looked up by
                // their translated account name, so roles stored under either form apply.
                welvanixRoleIds.AddRange(getAccountRoleIds(groupAccountReference.Id, out _));
                if (groupAccountReference.Type != AccountReferenceTypes.SidType) continue;
                try
                {
                    var ntAccount =
                        (NTAccount)new SecurityIdentifier(groupAccountReference.Id).Translate(typeof(NTAccount));
                    welvanixRoleIds.AddRange(getAccountRoleIds(ntAccount.ToString(), out _));
                }
                catch (Exception e)
                {
                    this.LogWarning("Failed to resolve user group membership: " + e.Message);
                }
            }

            // Duplicate ids from overlapping groups are removed. An empty result rejects the
            // login, so a user with no configured role gets neither an account nor a session.
            welvanixRoleIds = new List<int>(welvanixRoleIds.Distinct());
            if (welvanixRoleIds.Count == 0)
                throw new UnauthorizedAccessException("User not configured");
            // No usable stored account exists yet, so an ImplicitExternalUser is created with the
            // hash of an empty password and the collected roles.
            if (userAccount == null)
                userAccount = this.userManagementStorage.AddAccount(userName,
                    string.Empty,
                    welvanixRoleIds.ToArray(), this.currentTime.GetCurrentUtcTime(), true,
                    AccountType.ImplicitExternalUser,
                    new PasswordData(this.certificates, string.Empty.ToSecureString()).GetHash(this.hashing,
                        this.certificates));
            else
            {
                // Only implicit accounts get their roles rewritten from the current group results.
                // Explicit accounts keep the roles configured for them.
                userAccount.AccountInformation.IsActive = true;
                if (userAccount.AccountInformation.Type == AccountType.ImplicitExternalUser)
                    userAccount.AccountInformation.Roles = this.userManagementStorage.GetAccountRoles(welvanixRoleIds.ToArray());
                this.userManagementStorage.UpdateAccount(userAccount, string.Empty);
            }
            return new UserTokenData
            {
                UserInformation = userAccount.AccountInformation,
                Session = this.userSessionStorage.AddSession(userAccount.AccountInformation.Id, hostName,
                    this.getValidTime())
            };
        }

        /// <summary>
        /// A session id that storage does not return leads to TimeoutException in
        /// createSessionUserToken.
        /// </summary>
        public UserTokenData GetToken(Guid sessionId)
        {
            var session = this.userSessionStorage.GetSession(sessionId);
            return this.createSessionUserToken(session);
        }

        /// <summary>
        /// Storage receives both the current time and the new expiry, and the refreshed session is
        /// then checked like any other.
        /// </summary>
        public UserTokenData RefreshToken(Guid sessionId)
        {
            var refreshedSession = this.userSessionStorage.RefreshSession(sessionId,
                this.currentTime.GetCurrentUtcTime(), this.getValidTime());
            return this.createSessionUserToken(refreshedSession);
        }

        /// <summary>
        /// Returns whatever the session storage reports; this method adds no check of its own.
        /// </summary>
        public bool Logout(Guid sessionId)
        {
            return this.userSessionStorage.DeleteSession(sessionId);
        }

        public string GetUserData(int userId)
        {
            return this.userManagementStorage.GetUserData(userId);
        }

        /// <summary>
        /// Always returns true. Any exception from storage propagates to the caller instead.
        /// </summary>
        public bool SetUserData(int userId, string userData)
        {
            this.userManagementStorage.SetUserData(userId, userData);
            return true;
        }

        /// <summary>
        /// Maps an invalid session to TimeoutException. It also rejects sessions whose account is
        /// missing, deleted or inactive, so deactivating an account blocks its sessions when they
        /// are next read or refreshed.
        /// </summary>
        private UserTokenData createSessionUserToken(UserSessionData refreshedSession)
        {
            if (refreshedSession == null)
                throw new TimeoutException("Session invalid");
            var account = this.userManagementStorage.GetAccount(refreshedSession.UserId);
            if (account == null)
                throw new Exception("User not found!");
            if (account.AccountInformation.IsDeleted)
                throw new UnauthorizedAccessException("User deleted");
            if (!account.AccountInformation.IsActive)
                throw new UnauthorizedAccessException("User not active");
            return new UserTokenData {UserInformation = account.AccountInformation, Session = refreshedSession};
        }

        /// <summary>
        /// Expiry is now plus "userManagement.sessionTimeOutMinutes". The default is 7 * 24 * 60 =
        /// 10080 minutes, so a session created at noon expires at noon seven days later.
        /// </summary>
        private DateTime getValidTime()
        {
            return this.currentTime.GetCurrentUtcTime()
                .AddMinutes(this.applicationConfiguration.GetValue("userManagement.sessionTimeOutMinutes",
                    7 * 24 * 60));
        }

        /// <summary>
        /// base.Load runs first. Then the feature is registered with a factory that always returns
        /// this same instance.
        /// </summary>
        protected override void Load()
        {
            base.Load();
            this.rpcFeatureRegistration.RegisterRpcFeature("welvanix.userManagement", () => this);
        }

        /// <summary>
        /// Finds the first stored account with this name that is active, not deleted and of an
        /// external type. Implicit users return no roles of their own, because their stored roles
        /// are those LoginSso writes from group results. The account is still handed back through
        /// the out parameter, so LoginSso updates it instead of creating another.
        /// </summary>
        private int[] getAccountRoleIds(string accountName, out WelvanixAccountData account)
        {
            var accounts = this.userManagementStorage.GetAccounts(accountName);
            account = accounts.FirstOrDefault(u =>
                !u.AccountInformation.IsDeleted && u.AccountInformation.IsActive &&
                (u.AccountInformation.Type == AccountType.ImplicitExternalUser ||
                 u.AccountInformation.Type == AccountType.ExplicitExternalUser ||
                 u.AccountInformation.Type == AccountType.ExternalServerGroup ||
                 u.AccountInformation.Type == AccountType.ExternalGroup ||
                 u.AccountInformation.Type == AccountType.ExternalDomainGroup));
            return account != null && account.AccountInformation.Type != AccountType.ImplicitExternalUser
                ? account.AccountInformation.Roles.Select(r => r.Id).ToArray()
                : Array.Empty<int>();
        }
    }
}

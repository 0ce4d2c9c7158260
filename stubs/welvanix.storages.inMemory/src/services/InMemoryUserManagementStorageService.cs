// Stand-in for SQL Server: the user storage in memory, in place of 019's MsSqlUserManagementStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.userManagement;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.userManagement;

namespace welvanix.storages.inMemory.services
{
    /// <summary>
    /// Accounts, their roles and user data. The storage starts with the read-only role "Administrator" granting every
    /// access right and the initial administrator account (internal user "admin", password "admin"), as the database's schema does.
    /// </summary>
    public sealed class InMemoryUserManagementStorageService : InMemoryStorageService, IUserManagementStorage
    {
        private readonly Dictionary<int, WelvanixAccountRoleData> roles = new Dictionary<int, WelvanixAccountRoleData>();
        private readonly Dictionary<int, WelvanixAccountData> accounts = new Dictionary<int, WelvanixAccountData>();
        private readonly Dictionary<int, string> userData = new Dictionary<int, string>();

        [InjectedService(RunLevel.Startup)] private IHashing hashing;

        protected override string[] ServiceNames { get; } = { "welvanix.userManagement.userStorage" };

        public WelvanixAccountRoleData[] GetAllAccountRoles()
        {
            lock (access)
                return roles.Values.ToArray();
        }

        public WelvanixAccountRoleData[] GetAccountRoles(int[] roleIds)
        {
            lock (access)
                return roleIds.Where(roles.ContainsKey).Select(roleId => roles[roleId]).ToArray();
        }

        public int AddAccountRole(string name, string description, int priority, string accessRights)
        {
            var role = new WelvanixAccountRoleData { Id = (int)NextId("core.accountRoles"), Name = name, Description = description, Priority = priority, AccessRights = accessRights };
            lock (access)
                roles[role.Id] = role;
            return role.Id;
        }

        public bool UpdateAccountRole(WelvanixAccountRoleData accountRole) => throw new NotSupportedException();

        public bool DeleteAccountRole(int roleId) => throw new NotSupportedException();

        public WelvanixAccountData AddAccount(string name, string description, int[] roleIds, DateTime created, bool isActive, int type, string passwordHash)
        {
            var account = new WelvanixAccountData
            {
                AccountInformation = new WelvanixAccountInformationData { Id = (int)NextId("core.accounts"), Name = name, Description = description, Roles = rolesOf(roleIds), Created = created, IsActive = isActive, Type = type },
                PasswordHash = passwordHash
            };
            lock (access)
                accounts[account.AccountInformation.Id] = account;
            return account;
        }

        public bool UpdateAccount(WelvanixAccountData welvanixAccount, string passwordHash)
        {
            var information = welvanixAccount.AccountInformation;
            lock (access)
            {
                if (!accounts.ContainsKey(information.Id))
                    return false;
                accounts[information.Id] = new WelvanixAccountData
                {
                    AccountInformation = new WelvanixAccountInformationData
                    {
                        Id = information.Id, Name = information.Name, Description = information.Description, Type = information.Type, Roles = rolesOf(information.Roles.Select(role => role.Id).ToArray()),
                        Created = accounts[information.Id].AccountInformation.Created, Deleted = information.Deleted, IsActive = information.IsActive, IsDeleted = information.IsDeleted
                    },
                    PasswordHash = passwordHash
                };
                return true;
            }
        }

        public WelvanixAccountData[] GetAllAccounts()
        {
            lock (access)
                return accounts.Values.ToArray();
        }

        /// <summary>The user name is a SQL LIKE pattern ('%' any text, '_' one character), compared ignoring case.</summary>
        public WelvanixAccountData[] GetAccounts(string userName)
        {
            var pattern = new Regex("^" + Regex.Escape(userName ?? string.Empty).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
            lock (access)
                return accounts.Values.Where(account => pattern.IsMatch(account.AccountInformation.Name ?? string.Empty)).ToArray();
        }

        public WelvanixAccountData GetAccount(int userId)
        {
            lock (access)
                return accounts.TryGetValue(userId, out var account) ? account : null;
        }

        public void SetUserData(int userId, string userData)
        {
            lock (access)
                this.userData[userId] = userData;
        }

        public string GetUserData(int userId)
        {
            lock (access)
                return userData.TryGetValue(userId, out var data) ? data : null;
        }

        protected override void Activate()
        {
            base.Activate();
            var administratorRoleId = AddAccountRole(UserManagementDefaults.DefaultAdminRoleName, string.Empty, 0, ".*");
            roles[administratorRoleId].IsReadOnly = true;
            AddAccount(UserManagementDefaults.DefaultAdminUserName, string.Empty, new[] { administratorRoleId }, currentTime.GetCurrentUtcTime(), true, AccountType.InternalUser,
                Convert.ToBase64String(hashing.GenerateHash(UserManagementDefaults.DefaultAdminUserPassword)));
        }

        // Unknown role ids fail the call, as the database's foreign key does.
        private WelvanixAccountRoleData[] rolesOf(int[] roleIds)
        {
            var accountRoles = GetAccountRoles(roleIds);
            return accountRoles.Length == roleIds.Length ? accountRoles : throw new InvalidOperationException("Unknown account role id.");
        }
    }
}

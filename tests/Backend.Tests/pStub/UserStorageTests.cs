/*
 * Checks user account and session storage over the bus. The default administrator account and its
 * read-only role exist from the start, and new accounts can only use existing roles. An update
 * changes the active flag and password hash, and a session refresh after expiry fails.
 */
using System;
using System.IO;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.userManagement;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.core.framework.services.security.hashing;
using Xunit;

namespace Backend.Tests.pStub
{
    [Collection(nameof(StorageServer))]
    public class UserStorageTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void AccountsWithTheAdministratorRoleAndTheirSessions()
        {
            var server = StorageServer.Run(folder);
            var client = StorageServer.Client(folder, references => references
                .RegisterExternalFeatureReference<IUserManagementStorage>("welvanix.userManagement.userStorage")
                .RegisterExternalFeatureReference<IUserSessionStorage>("welvanix.userManagement.userSessionStorage"));
            var users = client.GetFeature<IUserManagementStorage>();
            var sessions = client.GetFeature<IUserSessionStorage>();

            var administrator = Assert.Single(users.GetAllAccountRoles(), role => role.IsReadOnly && role.Name == UserManagementDefaults.DefaultAdminRoleName);
            var initial = Assert.Single(users.GetAccounts(UserManagementDefaults.DefaultAdminUserName));
            // The initial administrator's stored hash equals the Base64 of HashingService's hash
            // of the default password.
            Assert.Equal((AccountType.InternalUser, administrator.Id, Convert.ToBase64String(new HashingService().GenerateHash(UserManagementDefaults.DefaultAdminUserPassword))),
                (initial.AccountInformation.Type, Assert.Single(initial.AccountInformation.Roles).Id, initial.PasswordHash));
            var account = users.AddAccount("Anna", string.Empty, new[] { administrator.Id }, DateTime.UtcNow, true, AccountType.InternalUser, "hash");
            // A role id one above the administrator's is expected not to exist, so the add is
            // rejected.
            Assert.Throws<InvalidOperationException>(() => users.AddAccount("Bert", string.Empty, new[] { administrator.Id + 1 }, DateTime.UtcNow, true, AccountType.InternalUser, "hash"));
            account.AccountInformation.IsActive = false;
            Assert.True(users.UpdateAccount(account, "new hash"));
            // "an_a" finds the four-letter account, with _ standing for one character and case
            // ignored, while "an" matches nothing, so there is no partial match.
            var stored = Assert.Single(users.GetAccounts("an_a"));
            Assert.Equal((false, "new hash", administrator.Id), (stored.AccountInformation.IsActive, stored.PasswordHash, Assert.Single(stored.AccountInformation.Roles).Id));
            Assert.Empty(users.GetAccounts("an"));

            var now = DateTime.UtcNow;
            var session = sessions.AddSession(account.AccountInformation.Id, "host", now.AddMinutes(5));
            Assert.Equal(account.AccountInformation.Id, sessions.RefreshSession(session.SessionId, now, now.AddMinutes(10)).UserId);
            // The session was refreshed to expire 10 minutes after now, so refreshing at 11
            // minutes throws TimeoutException.
            Assert.Throws<TimeoutException>(() => sessions.RefreshSession(session.SessionId, now.AddMinutes(11), now.AddMinutes(20)));
            Assert.True(sessions.DeleteSession(session.SessionId));
            // After deletion, GetSession returns null rather than throwing.
            Assert.Null(sessions.GetSession(session.SessionId));
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
        }
    }
}

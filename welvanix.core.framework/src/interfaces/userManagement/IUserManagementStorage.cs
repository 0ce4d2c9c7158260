/*
 * Persists account roles and accounts. Roles are added from name, description, priority and an
 * access rights string, returning an int id, and updated or deleted with a bool result. Accounts
 * are added with role ids, creation time, active flag, type and password hash, updated with a
 * separate hash, and read all together, by user name as an array, or by id.
 */
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.userManagement
{
   public interface IUserManagementStorage : IFeature
   {
      WelvanixAccountRoleData[] GetAllAccountRoles();
      WelvanixAccountRoleData[] GetAccountRoles(int[] roleIds);
      int AddAccountRole(string name, string description, int priority, string accessRights);
      bool UpdateAccountRole(WelvanixAccountRoleData accountRole);
      bool DeleteAccountRole(int roleId);
      WelvanixAccountData AddAccount(string name, string description, int[] roleIds, System.DateTime created, bool isActive, int type, string passwordHash);
      bool UpdateAccount(WelvanixAccountData welvanixAccount, string passwordHash);
      WelvanixAccountData[] GetAllAccounts();
      WelvanixAccountData[] GetAccounts(string userName);
      WelvanixAccountData GetAccount(int userId);
      void SetUserData(int userId, string userData);
      string GetUserData(int userId);
   }
}

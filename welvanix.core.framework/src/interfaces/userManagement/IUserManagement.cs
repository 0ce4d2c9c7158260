/*
 * Manages accounts and sessions. Accounts are added with a user name, PasswordData and role ids,
 * returning an int id, and later activated, deactivated, deleted, given roles or a new password,
 * each returning a bool. LoginUser, LoginWindowsUser and LoginSso return UserTokenData, LoginSso
 * taking group account references instead of a password. Tokens are fetched, refreshed or logged
 * out by session Guid, and per-user data is a string.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.userManagement
{
   public interface IUserManagement : IFeature
   {
      int AddAccount(string userName, PasswordData password, int[] roleIds);
      bool DeleteAccount(int accountId);
      bool ActivateAccount(int accountId);
      bool DeactivateAccount(int accountId);
      bool SetAccountRoles(int accountId, int[] roleIds);
      bool SetAccountPassword(int accountId, PasswordData oldPassword, PasswordData newPassword);

      UserTokenData LoginUser(string userName, PasswordData password, string hostName);
      UserTokenData LoginWindowsUser(string userName, PasswordData password, string hostName);
      UserTokenData LoginSso(string userName, AccountReferenceData[] groupAccountReferences, string hostName);
      UserTokenData GetToken(Guid sessionId);
      UserTokenData RefreshToken(Guid sessionId);
      bool Logout(Guid sessionId);
      string GetUserData(int userId);
      bool SetUserData(int userId, string userData);
   }
}

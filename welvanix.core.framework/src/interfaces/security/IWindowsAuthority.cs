/*
 * Logs a user in by domain, name, password and login type, returning a token IntPtr that Logout
 * takes back.
 */
using System;

namespace welvanix.core.framework.interfaces.security
{
   public interface IWindowsAuthority
   {
      IntPtr Login(string userDomainName, string userName, string userPassword, int loginType, bool invalidateWrongCredential, bool useLoginCache);

      void Logout(IntPtr token);
   }
}

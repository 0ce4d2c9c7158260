/*
 * Enables, disables and lists named privileges on a token passed as an IntPtr handle.
 */
using System;

namespace welvanix.core.framework.interfaces.security
{
   public interface ITokenPrivileges
   {
      bool EnableTokenPrivilege(IntPtr token, string privilegeName);

      bool DisableTokenPrivilege(IntPtr token, string privilegeName);

      string[] GetEnabledTokenPrivilegeNames(IntPtr token);
   }
}

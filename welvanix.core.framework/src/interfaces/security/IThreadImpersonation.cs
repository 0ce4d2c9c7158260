/*
 * Impersonates either a LoginCredentialData or a user name and password for a login type,
 * returning an IDisposable. Only the name-and-password overload has defaults: no administrative
 * privileges, no invalidation of wrong credentials, and login cache on.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.security
{
   public interface IThreadImpersonation : IFeature
   {
      IDisposable Impersonate(LoginCredentialData credential, int loginType, bool withAdministrativePrivileges, bool invalidateWrongCredential, bool useLoginCache);
      IDisposable Impersonate(string userName, string password, int loginType, bool withAdministrativePrivileges = false, bool invalidateWrongCredential = false, bool useLoginCache = true);
   }
}

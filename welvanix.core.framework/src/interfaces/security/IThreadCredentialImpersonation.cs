/*
 * Impersonates a stored credential by id and login type, returning an IDisposable; administrative
 * privileges default off and login cache on.
 */
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.security
{
   public interface IThreadCredentialImpersonation : IFeature
   {
      IDisposable Impersonate(int credentialId, int loginType, bool withAdministrativePrivileges = false, bool useLoginCache = true);
   }
}

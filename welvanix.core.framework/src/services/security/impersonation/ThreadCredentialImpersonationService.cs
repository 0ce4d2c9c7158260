using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.security;
using System;

namespace welvanix.core.framework.services.security.impersonation
{
    /// <summary>
    /// Impersonates a stored credential; a failed logon marks the credential as wrong.
    /// </summary>
    public sealed class ThreadCredentialImpersonationService : Service, IThreadCredentialImpersonation
    {
        [InjectedService(RunLevel.Load)] private IThreadImpersonation threadImpersonation;

        public IDisposable Impersonate(int credentialId, int loginType, bool withAdministrativePrivileges, bool useLoginCache)
        {
            // The credential storage is a remote feature registered after loading, so it is looked up per call.
            var credential = ServiceManager.GetFeature<ICredentialStorage>().GetCredential(credentialId)
                             ?? throw new ArgumentException("Credential " + credentialId + " not found", nameof(credentialId));
            return threadImpersonation.Impersonate(credential, loginType, withAdministrativePrivileges, true, useLoginCache);
        }
    }
}

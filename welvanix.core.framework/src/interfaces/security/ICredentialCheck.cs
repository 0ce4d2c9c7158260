/*
 * Checks a login credential and returns an integer outcome.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.security
{
   public interface ICredentialCheck : IFeature
   {
      int CheckCredential(LoginCredentialData loginCredential);
   }
}

/*
 * Checks a login credential against a claim id and returns the outcome as an int; the claim id is
 * routing parameter 0.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.claim
{
    public interface IClaimsCredentialCheck : IFeature
    {
        int CheckCredential([RpcRoutingParameter(0)] int claimId, LoginCredentialData loginCredential);
    }
}

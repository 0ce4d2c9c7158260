/*
 * Checks a stored Microsoft 365 app credential by trying to authorize with it and turns the
 * outcome into an integer status. The password is decrypted with the injected certificates and
 * passed, with the tenant and app id, to IMicrosoft365.Authorize; on an exception, the combined
 * message text is searched for known error markers.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services.communication.rpc;
using welvanix.technologies.m365.extensions;
using welvanix.technologies.m365.interfaces;
using Exception = System.Exception;

namespace welvanix.technologies.m365.services;

public sealed class Microsoft365ClaimService : ParameterRoutedFeatureService, IClaimsCredentialCheck
{
    [InjectedService(RunLevel.Load)]
    private ICertificates certificates;

    [InjectedService(RunLevel.Load)]
    private IMicrosoft365 microsoft365;

    //the service routing config sets
    protected override object[][] RoutingParameterSets { get; set; }
    protected override string ServiceName => "welvanix.services.credentialCheck";


    /// <summary>
    /// Returns 0 on success. On an exception it returns 10 to 13 for the markers checked in order,
    /// the first match deciding, or 14 for any other message, which is also logged.
    /// </summary>
    public int CheckCredential(int claimId, LoginCredentialData loginCredential)
    {
        try
        {
            microsoft365.Authorize(loginCredential.AccountReferenceClaim, loginCredential.AccountReferenceId,
                loginCredential.Password.GetPassword(certificates));
            return 0;
        }
        catch (Exception ex)
        {
            // Combines the text of all messages, so a marker inside a wrapped exception is still
            // matched.
            var msg = ex.GetAllMessageContent();

            if (msg.ContainsIgnoreCase("AADSTS90002"))
                return 10;

            if (msg.ContainsIgnoreCase("AADSTS700016"))
                return 11;

            if (msg.ContainsIgnoreCase("AADSTS7000215"))
                return 12;

            if (msg.ContainsIgnoreCase(
                    "ClientSecretCredential authentication failed: Retry failed after "))
                return 13;

            LogError(msg);
            return 14;
        }
    }
}

/*
 * Hands out Microsoft Graph connections per tenant and app id and caches them, so repeated
 * requests with the same pair reuse one instance. Credential ids are resolved through
 * credentialStorage and passwords decrypted with certificates. Every path ends in
 * getMicrosoftGraphService, which keys its cache on tenant and app id. Entra ID resource wrappers
 * are cached under the same key, while Teams wrappers are built anew on each call.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.services.entraId;
using welvanix.technologies.m365.services.teams;

namespace welvanix.technologies.m365.services;

public sealed class Microsoft365Service : Service, IMicrosoft365
{
    public const string ServiceName = "welvanix.m365.service";
    [InjectedService(RunLevel.Load)]
    private ICertificates certificates;
    [InjectedService(RunLevel.Startup)]
    private ICredentialStorage credentialStorage;

    /// <summary>
    /// Uses the same keys as graphServices, giving one Entra ID wrapper per cached Graph
    /// connection.
    /// </summary>
    private readonly Dictionary<string, EntraIdResourceService> resourceServices = new();
    private readonly Dictionary<string, IMicrosoftGraph> graphServices = new();

    public EntraIdResourceService GetEntraIdResourceConnection(int loginCredentialId)
    {
        return getEntraIdResourceService(loginCredentialId);
    }

    /// <summary>
    /// Not cached: each call wraps the cached Graph connection in a new Teams service.
    /// </summary>
    public TeamsResourceService GetTeamsResourceConnection(int loginCredentialId)
    {
        return new(Authorize(loginCredentialId));
    }

    public IMicrosoftGraph Authorize(int loginCredentialId)
    {
        return Authorize(credentialStorage.GetCredential(loginCredentialId));
    }

    public IMicrosoftGraph Authorize(LoginCredentialData loginCredentialData)
    {
        return Authorize(loginCredentialData.AccountReferenceClaim, loginCredentialData.AccountReferenceId,
            loginCredentialData.Password.GetPassword(certificates));
    }

    /// <summary>
    /// Returns the cached instance for the pair, creating it on first use, and discards the key.
    /// </summary>
    public IMicrosoftGraph Authorize(string tenant, string appId, string clientSecret)
    {
        return getMicrosoftGraphService(tenant, appId, clientSecret, out var _);
    }

    private EntraIdResourceService getEntraIdResourceService(int loginCredentialId)
    {
        // The graphServices lock is taken while this one is held, so locks are always acquired in
        // the order resourceServices, then graphServices.
        lock (resourceServices)
        {
            var graphService = getMicrosoftGraphService(loginCredentialId, out var graphServiceKey);
            if (!resourceServices.ContainsKey(graphServiceKey))
            {
                EntraIdResourceService eiRes = new(graphService);
                resourceServices.Add(graphServiceKey, eiRes);
            }

            return resourceServices[graphServiceKey];
        }
    }


    private IMicrosoftGraph getMicrosoftGraphService(int loginCredentialId, out string graphServiceKey)
    {
        return getMicrosoftGraphService(credentialStorage.GetCredential(loginCredentialId), out graphServiceKey);
    }

    private IMicrosoftGraph getMicrosoftGraphService(
        LoginCredentialData loginCredentialData,
        out string graphServiceKey)
    {
        return getMicrosoftGraphService(loginCredentialData.AccountReferenceClaim,
            loginCredentialData.AccountReferenceId,
            loginCredentialData.Password.GetPassword(certificates), out graphServiceKey);
    }

    private IMicrosoftGraph getMicrosoftGraphService(string tenant, string appId, string clientSecret,
        out string graphServiceKey)
    {
        lock (graphServices)
        {
            // The secret is not part of the key: tenant "t1" and app "a1" give "t1: a1", and a
            // later call for that pair with a different secret returns the instance built with the
            // first secret.
            graphServiceKey = tenant + ": " + appId;
            // Built only on the first request for a key; the lock keeps two threads from adding
            // the same key.
            if (!graphServices.ContainsKey(graphServiceKey))
            {
                MicrosoftGraphService graphService = new(tenant, appId, clientSecret);
                graphServices.Add(graphServiceKey, graphService);
            }

            return graphServices[graphServiceKey];
        }
    }
}

/*
 * Feature contract for Microsoft 365 access. It hands out Entra ID and Teams resource services for
 * a stored login credential. It also authorizes a Graph client in three ways: from a credential
 * id, from credential data, or from a raw tenant, app id and client secret.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.m365.services.entraId;
using welvanix.technologies.m365.services.teams;

namespace welvanix.technologies.m365.interfaces
{
    public interface IMicrosoft365 : IFeature
    {
        EntraIdResourceService GetEntraIdResourceConnection(int loginCredentialId);
        TeamsResourceService GetTeamsResourceConnection(int loginCredentialId);

        IMicrosoftGraph Authorize(int loginCredentialId);
        IMicrosoftGraph Authorize(LoginCredentialData loginCredentialData);
        IMicrosoftGraph Authorize(string tenant, string appId, string clientSecret);
    }
}

/*
 * Bundles the seven Teams connector parts behind one ITechnologyConnector. Each part is created
 * once along with this object, and every read returns that same instance.
 */
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.m365.connector.teams;

public sealed class TeamsTechnologyConnector : ITechnologyConnector
{
    public ITechnologyConfigurationConnector ConfigurationConnector { get; } =
        new TeamsTechnologyConfigurationConnector();

    public ITechnologyResourceConnector ResourceConnector { get; } = new TeamsTechnologyResourceConnector();

    public ITechnologyAccountConnector AccountConnector { get; } = new TeamsTechnologyAccountConnector();

    public ITechnologyAccessControlListConnector AclConnector { get; } =
        new TeamsTechnologyAccessControlListConnector();

    public ITechnologyAnalysisConnector AnalysisConnector { get; } = new TeamsTechnologyAnalysisConnector();

    public ITechnologyModificationConnector ModificationConnector { get; } = new TeamsTechnologyModificationConnector();
    
    public ITechnologyAccessRightConnector AccessRightConnector { get; } = new TeamsTechnologyAccessRightConnector();
}

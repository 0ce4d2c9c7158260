/*
 * A controller plugin that registers the "teams.accountRelation" analyzer while plugin services
 * are gathered, and returns itself as its only service. When the framework later calls Register,
 * it adds the Teams connector under technology id 5 through the injected connector registry.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.m365.connector.teams;

namespace welvanix.technologies.m365.plugins.teams;

public sealed class TeamsAnalyzerControllerPlugin : Service,
                                           IControllerPlugin
{
    /// <summary>
    /// The framework fills this field by injection. Register dereferences it, so it must be set
    /// before Register runs.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private ITechnologyConnectorRegistry technologyConnectorRegistry;
    public int InitializationRank => 10001;

    public Service[] GetPluginServices(List<IFeature> services)
    {
        var analyzerInformationRegistry = services.GetService<IAnalyzerInformationRegistry>(true);
        // The analyzer is registered under its name only. The second argument is passed as null.
        analyzerInformationRegistry.RegisterAnalyzer("teams.accountRelation", null);
        return [this, ];
    }

    public void RegisterExternalResources(ServiceManager serviceManager)
    {
    }

    protected override void Register()
    {
        base.Register();
        this.technologyConnectorRegistry.RegisterTechnologyConnector(5/*M365 Teams*/, new TeamsTechnologyConnector());
    }
}

/*
 * A controller plugin that registers the "entraId.accountRelation" analyzer while plugin services
 * are gathered, and returns itself as its only service. When the framework later calls Register,
 * it adds the Entra Id connector under technology id 4 through the injected connector registry.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.m365.connector.entraId;

namespace welvanix.technologies.m365.plugins.entraId;

public sealed class EntraIdAnalyzerControllerPlugin : Service,
                                           IControllerPlugin
{
    /// <summary>
    /// The framework fills this field by injection, not this class. Register dereferences it, so it
    /// must be set before Register runs.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private ITechnologyConnectorRegistry technologyConnectorRegistry;
    public int InitializationRank => 10001;

    public Service[] GetPluginServices(List<IFeature> services)
    {
        var analyzerInformationRegistry = services.GetService<IAnalyzerInformationRegistry>(true);
        // The analyzer is registered under its name only. The second argument is passed as null.
        analyzerInformationRegistry.RegisterAnalyzer("entraId.accountRelation", null);
        // Returning this lets the framework register the plugin itself as a service, which is what
        // triggers Register below.
        return [this, ];
    }

    public void RegisterExternalResources(ServiceManager serviceManager)
    {
    }

    protected override void Register()
    {
        base.Register();
        this.technologyConnectorRegistry.RegisterTechnologyConnector(4/*M365 Entra Id*/, new EntraIdTechnologyConnector());
    }
}

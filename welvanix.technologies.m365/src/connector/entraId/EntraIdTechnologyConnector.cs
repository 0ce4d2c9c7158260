/*
 * Bundles the Entra ID connector implementations behind ITechnologyConnector. Each one is created
 * once, when the owning EntraIdTechnologyConnector is constructed, and the getter-only properties
 * return that same instance on every access.
 */
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.m365.connector.entraId;

public sealed class EntraIdTechnologyConnector : ITechnologyConnector
{
    #region ITechnologyConnector implementation
        
    public ITechnologyConfigurationConnector ConfigurationConnector { get; } = new EntraIdTechnologyConfigurationConnector();
    public ITechnologyResourceConnector      ResourceConnector      { get; } = new EntraIdTechnologyResourceConnector();
    public ITechnologyAccountConnector       AccountConnector       { get; } = new EntraIdTechnologyAccountConnector();
    public ITechnologyAccessControlListConnector       AclConnector           { get; } = new EntraIdTechnologyAccessControlListConnector();
    public ITechnologyAnalysisConnector      AnalysisConnector      { get; } = new EntraIdTechnologyAnalysisConnector();
    public ITechnologyModificationConnector  ModificationConnector  { get; } = new EntraIdTechnologyModificationConnector();
    /// <summary>
    /// This instance holds the lazily built category cache, so every caller of this connector
    /// shares that cache.
    /// </summary>
    public ITechnologyAccessRightConnector   AccessRightConnector   { get; } = new EntraIdTechnologyAccessRightConnector();
        
    #endregion
}

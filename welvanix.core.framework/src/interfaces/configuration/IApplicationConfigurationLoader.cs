using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.configuration
{
    /// <summary>
    /// Loads the application configuration files; services that need the configuration loaded require it.
    /// </summary>
    public interface IApplicationConfigurationLoader : IFeature
    {
    }
}

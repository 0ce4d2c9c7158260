using welvanix.core.framework.interfaces.services;

namespace welvanix.core.configuration.interfaces
{
    /// <summary>
    /// Central registry of unit configurations, one per logical unit of settings.
    /// </summary>
    public interface IConfigurationManager : IFeature
    {
        /// <summary>
        /// Registers the specified unit configuration with the configuration manager.
        /// A unit configuration represents a logical unit of settings.
        /// For example, a web server configuration contains IP port and so on.
        /// </summary>
        /// <param name="unitConfiguration">The unit configuration to register.</param>
        void RegisterUnitConfiguration(IUnitConfiguration unitConfiguration);

        /// <summary>
        /// Returns all unit configurations that have been registered with the configuration manager.
        /// </summary>
        IUnitConfiguration[] GetUnitConfigurations();
    }
}

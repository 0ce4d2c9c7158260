/*
 * Feature contract for a settable base configuration object of class type T, together with the
 * file name, service name and change-message name tied to it.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.configuration
{
    public interface IBaseConfiguration<T> : IFeature where T : class
    {
        string BaseConfigurationFileName { get; }
        string BaseConfigurationServiceName { get; }
        string NotifyBaseConfigurationChangedMessage { get; }
        T BaseConfiguration { get; set; }
    }
}

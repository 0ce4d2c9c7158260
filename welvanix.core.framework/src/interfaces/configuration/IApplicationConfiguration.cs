/*
 * Feature contract that combines configuration loading and path-based lookup with reads of single
 * values or arrays by integer configuration id.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.configuration
{
    [SuppressTracing]
    public interface IApplicationConfiguration : IConfigurationHandler, IConfigurationReceiver, IFeature
    {
        T GetValue<T>(int applicationConfigurationValueId);
        T[] GetValues<T>(int applicationConfigurationValueId);
    }
}

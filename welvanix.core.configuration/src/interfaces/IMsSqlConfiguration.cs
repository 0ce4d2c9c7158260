using welvanix.core.framework.interfaces.services;

namespace welvanix.core.configuration.interfaces
{
    /// <summary>
    /// The MS-SQL settings unit: server, instance and database of the core storage and the account used to reach it.
    /// </summary>
    public interface IMsSqlConfiguration : IFeature
    {
    }
}

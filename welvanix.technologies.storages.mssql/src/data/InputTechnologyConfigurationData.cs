/*
 * Holds one configuration value by string Id under a ScopeId; unlike its neighbours the class is
 * not sealed.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public class InputTechnologyConfigurationData
    {
        public int ScopeId { get; set; }
        public string Id { get; set; }
        public string Value { get; set; }
    }
}

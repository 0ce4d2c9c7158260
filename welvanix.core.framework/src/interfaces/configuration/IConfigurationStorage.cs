/*
 * Feature contract that stores configuration values addressed by scope, category and owner ids
 * plus a name. Values are read with a default and written as single objects or arrays.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.configuration
{
    public interface IConfigurationStorage : IFeature
    {
        string[] GetValuePathChildrenNames(int scopeId, int categoryId, int ownerId, string name);
        object GetValue(int scopeId, int categoryId, int ownerId, string name, object defaultValue); 
        object[] GetValues(int scopeId, int categoryId, int ownerId, string name, object[] defaultValue);
 
        void SetValue(int scopeId, int categoryId, int ownerId, string name, object value);
        void SetValues(int scopeId, int categoryId, int ownerId, string name, object[] values);
    }
}

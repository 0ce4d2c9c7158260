/*
 * Feature contract that collects database schema definitions and schema converters and returns an
 * int schema hash code.
 */
using welvanix.core.framework.data.database;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.database;

namespace welvanix.core.framework.interfaces.database
{
    public interface IDataBaseSchemaManager : IFeature
    {
        void RegisterSchema(DataBaseSchemaData[] dataBaseSchemas);
        void RegisterSchemaConverter(DataBaseSchemaConverter dataBaseSchemaConverter);

        int GetSchemaHashCode();
    }
}

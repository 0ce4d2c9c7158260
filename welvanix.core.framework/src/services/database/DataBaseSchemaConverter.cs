/*
 * Holds hooks that the schema manager runs before and after the scripts of TargetSchemaVersion for
 * SchemaId; that version also raises the schema's required version, and both hooks default to
 * doing nothing.
 */
namespace welvanix.core.framework.services.database
{
    using System;
    using welvanix.core.framework.interfaces.database;

    public sealed class DataBaseSchemaConverter
    {
        public string SchemaId { get; set; }
        public int TargetSchemaVersion { get; set; }
        public Action<ServiceManager, IDataBaseCommandExecution> PrepareSchema { get; set; } = (serviceManager, commandExecution) => { };
        public Action<ServiceManager, IDataBaseCommandExecution> FinalizeSchema { get; set; } = (serviceManager, commandExecution) => { };
    }
}

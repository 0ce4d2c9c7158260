/*
 * Feature contract that runs database commands by id: execute with no result, query into a
 * DataSet, stream through an IDataReader, or run schema commands. It also reports whether the
 * database is available and can reconnect.
 */
using System.Collections.Generic;
using System.Data;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.database
{
    public interface IDataBaseCommandExecution : IFeature
    {
        bool IsConfiguredDataBaseAvailable { get; }
        bool IsNewCreatedDataBase { get; set; }

        string DataBaseName { get; }

        bool Reconnect();


        void ExecuteCommand(string commandId, Dictionary<string, object> parameters = null);

        DataSet QueryCommand(string commandId, Dictionary<string, object> parameters = null, int expectedTableCount = 0);

        /// <summary>
        /// IDataReader is IDisposable; dispose the reader after reading.
        /// </summary>
        IDataReader QueryStreamCommand(string commandId, Dictionary<string, object> parameters = null);

        void ExecuteSchemaCommand(string commandId, Dictionary<string, object> parameters = null, System.Action<string> recordCommand = null);
        string GetSchemaVersionCommandText(string schemaId, int newSchemaVersion, string commandText);
    }
}

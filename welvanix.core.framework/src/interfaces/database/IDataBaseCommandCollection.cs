/*
 * Feature contract for a registry of named database commands: it registers commands and table
 * parameter types, looks up ids by regex and command text by id, and prepares a DbCommand with
 * parameter values.
 */
using System.Collections.Generic;
using System.Data.Common;
using welvanix.core.framework.data.database;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.database
{
    public interface IDataBaseCommandCollection : IFeature
    {
        /// <summary>
        /// The TCommand constraint returns the same DbCommand subtype that the caller passes in, so
        /// no cast is needed.
        /// </summary>
        TCommand PrepareCommand<TCommand>(string commandName, TCommand sqlCommand, Dictionary<string, object> parameterValues = null)
            where TCommand : DbCommand;

        bool LogCommandPerformance(string commandName);
        bool LogCommandResults(string commandName);

        void RegisterCommands(DataBaseCommandData[] newCommands);
        /// <summary>
        /// valueConverter turns a parameter value into a DataTable for the named table type.
        /// </summary>
        void RegisterTableParameterType(string parameterName, string tableTypeName, System.Func<object, System.Data.DataTable> valueConverter);

        /// <summary>
        /// commandIdRegex is a pattern, and the result lists every matching command id.
        /// </summary>
        string[] GetCommandIds(string commandIdRegex);
        string GetCommandText(string commandId);
    }
}

/*
 * Keeps named SQL command definitions, with case-insensitive names, and fills a provider DbCommand
 * from one of them. RegisterCommands resolves each non-replace parameter's .NET type and maps it
 * to a provider db type through TypeMapping. PrepareCommand checks the parameter count and
 * substitutes replace parameters into the SQL text. It then adds typed provider parameters and can
 * append one holding the "storages" part of the application configuration as JSON. Derived classes
 * supply the provider types, and table-valued parameters throw unless a derived class overrides
 * their hooks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.database;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.database;

namespace welvanix.core.framework.services.database
{
    public abstract class DataBaseCommandCollectionService<TParameter, TDbType> : Service, IDataBaseCommandCollection where TParameter : DbParameter, new()
    {
        protected Dictionary<Type, TDbType> TypeMapping { get; set; }

        public TCommand PrepareCommand<TCommand>(string commandName, TCommand dbCommand, Dictionary<string, object> parameterValues = null) where TCommand : DbCommand
        {
            // An unknown command name throws KeyNotFoundException.
            var command = commands[commandName];

            parameterValues = parameterValues ?? new Dictionary<string, object>();
            // Only counts are checked here, and replace parameters count too. For example, 2
            // declared with 3 values throws, and 0 declared with any value throws. Names are
            // checked per parameter below.
            if ((command.Parameters.Length > 0 && command.Parameters.Length != parameterValues.Count) || (command.Parameters.Length == 0 && parameterValues.Count > 0))
            {
                throw new ArgumentException(nameof(parameterValues));
            }

            var commandText = command.SqlCommandText;
            // Clearing first keeps parameters from an earlier preparation from piling up when a
            // DbCommand is reused.
            dbCommand.Parameters.Clear();
            foreach (var parameter in command.Parameters)
            {
                // Every occurrence of the parameter name in the SQL is replaced with the value's
                // ToString, and no DbParameter is added. A missing key or a null value throws
                // here.
                if (parameter.Replace)
                {
                    commandText = commandText.Replace(parameter.Name, parameterValues[parameter.Name].ToString());
                    continue;
                }

                var sqlParameter = new TParameter { ParameterName = parameter.Name };

                // DbType is null when the type name did not resolve at registration, so the table
                // parameter db type is used instead.
                SetParameterDbType(sqlParameter, (TDbType)(parameter.DbType ?? (object)GetTableParameterDbType()));

                dbCommand.Parameters.Add(sqlParameter);

                // A null NetType marks a table-valued parameter, whose value goes through the
                // table conversion hook.
                if (parameter.NetType != null)
                {
                    ConvertParameterValue(sqlParameter, parameter, parameterValues);
                }
                else
                {
                    ConvertParameterTableValue(sqlParameter, parameter, parameterValues);
                }
            }

            dbCommand.CommandText = commandText;

            // This extra parameter is added after the count check and does not count toward it.
            if (!string.IsNullOrEmpty(command.ApplicationConfigurationParameterName))
            {
                var sqlParameter = new TParameter { ParameterName = command.ApplicationConfigurationParameterName };
                SetParameterDbType(sqlParameter, GetStringDbType());
                sqlParameter.Value = applicationConfiguration.ConvertConfigurationToJson("storages");
                dbCommand.Parameters.Add(sqlParameter);
            }

            return dbCommand;
        }

        public bool LogCommandPerformance(string commandName)
        {
            DataBaseCommandData command;
            // An unknown command name yields false instead of throwing.
            return commands.TryGetValue(commandName, out command) && command.PerformanceLog;
        }

        public bool LogCommandResults(string commandName)
        {
            DataBaseCommandData command;
            return commands.TryGetValue(commandName, out command) && command.ResultLog;
        }

        /// <summary>
        /// A later command with the same name, ignoring case, replaces the earlier one. Null
        /// parameter arrays become empty arrays.
        /// </summary>
        public void RegisterCommands(DataBaseCommandData[] newCommands)
        {
            foreach (var newCommand in newCommands)
            {
                newCommand.Parameters = newCommand.Parameters ?? new DataBaseCommandParameterData[0];
                foreach (var parameter in newCommand.Parameters.Where(p => !p.Replace))
                {
                    // A type name that does not resolve leaves NetType null, which PrepareCommand
                    // treats as table-valued.
                    parameter.NetType = Type.GetType(parameter.TypeName, throwOnError: false);
                    if (parameter.NetType != null)
                    {
                        // A resolved type missing from TypeMapping throws and stops the loop.
                        // Commands earlier in the array stay registered.
                        parameter.DbType = TypeMapping[parameter.NetType];
                    }
                }

                commands[newCommand.Name] = newCommand;
            }
        }

        /// <summary>
        /// The base throws, so table parameter types can be registered only through a derived
        /// override.
        /// </summary>
        public virtual void RegisterTableParameterType(string parameterName, string tableTypeName, Func<object, DataTable> valueConverter)
        {
            throw new InvalidOperationException();
        }

        public string[] GetCommandIds(string commandIdRegex)
        {
            // Match succeeds on any substring unless the pattern is anchored, and it is
            // case-sensitive. For example, "Get" matches "UserGet".
            var regex = new Regex(commandIdRegex);
            return commands.Keys.Where(commandId => regex.Match(commandId).Success).ToArray();
        }

        public string GetCommandText(string commandId)
        {
            return commands[commandId].SqlCommandText;
        }

        protected DataBaseCommandCollectionService()
        {
        }

        protected abstract TDbType GetTableParameterDbType();

        protected abstract void SetParameterDbType(TParameter dbParameter, TDbType dbType);

        protected abstract TDbType GetStringDbType();

        protected virtual void ConvertParameterTableValue(TParameter sqlParameter, DataBaseCommandParameterData parameter, Dictionary<string, object> parameterValues)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The value must be present and, unless null, its runtime type must equal NetType exactly.
        /// For example, an int supplied for a long parameter throws.
        /// </summary>
        protected virtual void ConvertParameterValue(TParameter sqlParameter, DataBaseCommandParameterData parameter, Dictionary<string, object> parameterValues)
        {
            if (!parameterValues.ContainsKey(parameter.Name) || (parameterValues[parameter.Name] != null && parameterValues[parameter.Name].GetType() != parameter.NetType))
            {
                throw new ArgumentException(nameof(parameterValues));
            }

            sqlParameter.Value = parameterValues[parameter.Name];
        }

        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;

        private readonly Dictionary<string, DataBaseCommandData> commands =
            new Dictionary<string, DataBaseCommandData>(StringComparer.OrdinalIgnoreCase);
    }
}

/*
 * Prepares SQL Server command parameters from named values. A fixed table maps .NET types to
 * SqlDbType values, with the Guid, string, int and long array types mapped to Structured. A
 * structured value gets its DataTable in one of two ways: a converter registered under a table
 * type name builds it, or an array value is unpacked into a one-column table whose type name is
 * derived from the element type. Non-structured values are checked against the declared .NET type
 * and passed through as they are.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using welvanix.core.framework.data.database;
using welvanix.core.framework.services.database;

namespace welvanix.core.storages.mssql.services;

public sealed class MsSqlDataBaseCommandCollectionService : DataBaseCommandCollectionService<SqlParameter, SqlDbType> {
    /// <summary>
    /// Converters keyed by SQL table type name; registering the same name again replaces the
    /// earlier converter.
    /// </summary>
    readonly Dictionary<string, Func<object, DataTable>> tableTypeConverter;

    public MsSqlDataBaseCommandCollectionService() {
        tableTypeConverter = [];
        TypeMapping = new Dictionary<Type, SqlDbType> {
            { typeof(bool), SqlDbType.Bit },
            { typeof(int), SqlDbType.Int },
            { typeof(long), SqlDbType.BigInt },
            { typeof(string), SqlDbType.NVarChar },
            { typeof(byte[]), SqlDbType.VarBinary },
            { typeof(Guid), SqlDbType.UniqueIdentifier },
            { typeof(DateTime), SqlDbType.DateTime },
            { typeof(TimeSpan), SqlDbType.Time },
            { typeof(Guid[]), SqlDbType.Structured },
            { typeof(string[]), SqlDbType.Structured },
            { typeof(int[]), SqlDbType.Structured },
            { typeof(long[]), SqlDbType.Structured },
        };
    }

    public override void RegisterTableParameterType(string parameterName, string tableTypeName, Func<object, DataTable> valueConverter) {
        tableTypeConverter[tableTypeName] = valueConverter;
    }

    protected override void ConvertParameterTableValue(SqlParameter sqlParameter, DataBaseCommandParameterData parameter, Dictionary<string, object> parameterValues) {
        // Looks up the exact type name first, then the name with all brackets removed, so a
        // parameter typed [core].[IdList] still finds a converter registered as core.IdList; if
        // neither lookup succeeds, the call throws.
        if (!tableTypeConverter.TryGetValue(parameter.TypeName, out Func<object, DataTable> converter) && !tableTypeConverter.TryGetValue(parameter.TypeName.Replace("[", string.Empty).Replace("]", string.Empty), out converter)) {
            throw new ArgumentException("parameterValues");
        }

        sqlParameter.Value = converter(parameterValues[parameter.Name]);
        sqlParameter.SqlDbType = SqlDbType.Structured;
        sqlParameter.TypeName = parameter.TypeName;
    }

    protected override void ConvertParameterValue(SqlParameter sqlParameter, DataBaseCommandParameterData parameter, Dictionary<string, object> parameterValues) {
        // The value must be present and be null, DBNull or exactly the declared .NET type; a
        // subclass, or an int given for a long parameter, is rejected.
        if (!parameterValues.ContainsKey(parameter.Name) || ((parameterValues[parameter.Name] is not null) && (parameterValues[parameter.Name].GetType() != parameter.NetType) && (parameterValues[parameter.Name] is not DBNull))) {
            throw new ArgumentException("parameterValues");
        }

        if (((SqlDbType)parameter.DbType) != SqlDbType.Structured) {
            sqlParameter.Value = parameterValues[parameter.Name];
        } else if ((parameter.NetType?.IsArray ?? false) && (parameter.NetType?.GetElementType() is Type nestType)) {
            DataTable valueTable = new(parameter.Name);
            valueTable.Columns.Add("_value", nestType);

            foreach (object value in (Array)parameterValues[parameter.Name]) {
                valueTable.Rows.Add(value);
            }

            sqlParameter.Value = valueTable;
            sqlParameter.TypeName = $"[core].[{nestType.Name}TableType]";
        } else {
            throw new ArgumentException("parameterValues");
        }
    }

    protected override SqlDbType GetTableParameterDbType() {
        return SqlDbType.Structured;
    }

    protected override void SetParameterDbType(SqlParameter dbParameter, SqlDbType dbType) {
        dbParameter.SqlDbType = dbType;
    }

    protected override SqlDbType GetStringDbType() {
        return SqlDbType.NVarChar;
    }
}

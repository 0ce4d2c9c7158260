/*
 * Builds SQL Server WHERE and ORDER BY text for system entry point queries. Leaf nodes look up a
 * column expression and a value converter by field name and compare them through
 * CalculateValueCompareOperation. And/Or/Not wrap operand Where text in parentheses inside
 * MsSqlSystemEntryPointQueryResult objects. No query mode is tracked, and unknown field names in
 * value and list nodes yield the always-false 1 = 0 instead of throwing. Columns refer to the
 * aliases SEP and SP, which the enclosing SQL must define.
 */
using welvanix.core.framework.data.query;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.services.query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Defines <see cref="MsSqlSystemEntryPointQueryProcessor">Microsoft SQL Server SystemEntryPoint QueryProcessor</see>.
    /// </summary>
    public sealed class MsSqlSystemEntryPointQueryProcessor : MsSqlTechnologyBaseQueryProcessor
    {
        #region Private fields
        
        /// <summary>
        /// Column expression per field name, also used as the ORDER BY column; its keys are the
        /// same seven names as in fieldValueConverters.
        /// </summary>
        private readonly Dictionary<string, string> fieldQueryNames;

        private readonly Dictionary<string, Func<object, string>> fieldValueConverters;

        #endregion

        #region Public constructors
        public MsSqlSystemEntryPointQueryProcessor()
        {
            // SystemEntryPointPropertyValue yields name=value text: it cuts the last three
            // characters of SP.[_value] and removes the serialized string-array prefix. A property
            // Name stored as {"$type":"System.String[], mscorlib","$values":["x"]} therefore
            // compares as Name=x.
            fieldQueryNames = new Dictionary<string, string>()
            {
                { "SystemEntryPointSystemId", "SEP.[_system_id]" },
                { "SystemEntryPointName", "SEP.[_name]" },
                { "SystemEntryPointUri", "SEP.[_uri]" },
                { "SystemEntryPointTechnologyId", "SEP.[_technology_id]" },
                { "SystemEntryPointCredentialId", "SEP.[_credential_id]" },
                { "SystemEntryPointSiteId", "SEP.[_site_id]" },
                { "SystemEntryPointPropertyValue", "(SP.[_name] + '=' + REPLACE(SUBSTRING(SP.[_value], 1, LEN(SP.[_value]) - 3), '{\"$type\":\"System.String[], mscorlib\",\"$values\":[\"', ''))" },
            };

            // String fields are quoted after ToSqlValueString; PropertyValue turns null into '' so
            // that a null filter compares against an empty string.
            fieldValueConverters = new Dictionary<string, Func<object, string>>()
            {
                { "SystemEntryPointSystemId", (value) => value.ToString() },
                { "SystemEntryPointName", (value) => ("'" + ((string)value).ToSqlValueString() + "'") },
                { "SystemEntryPointUri", (value) => ("'" + ((string)value).ToSqlValueString() + "'") },
                { "SystemEntryPointTechnologyId", (value) => value.ToString() },
                { "SystemEntryPointCredentialId", (value) => value.ToString() },
                { "SystemEntryPointSiteId", (value) => value.ToString() },
                { "SystemEntryPointPropertyValue", (value) => ("'" + (value?.ToString() ?? string.Empty).ToSqlValueString() + "'") },
            };
        }
        #endregion

        #region Public methods
        /// <summary>
        /// The default sort uses the SystemEntryPointName column expression.
        /// </summary>
        public string GetDefaultOrderBy()
        {
            return "ORDER BY " + fieldQueryNames["SystemEntryPointName"];
        }

        /// <summary>
        /// fieldName must match a key exactly, using the dictionary's default case-sensitive
        /// comparison; the indexer throws KeyNotFoundException for any other name.
        /// </summary>
        public string GetOrderBy(string fieldName)
        {
            return "ORDER BY " + fieldQueryNames[fieldName];
        }
        #endregion

        #region QueryProcessor implementation

        /// <summary>
        /// A constant true or false node becomes 1 = 1 or 1 = 0.
        /// </summary>
        protected override IQueryResult CreateConstantQueryResult(QueryData query)
        {
            return new MsSqlSystemEntryPointQueryResult()
            {
                Where = query.ConstantValue ?
                    "1 = 1" : "1 = 0",
            };
        }

        /// <summary>
        /// Both operands are cast to MsSqlSystemEntryPointQueryResult, so a result of another type
        /// throws InvalidCastException.
        /// </summary>
        protected override IQueryResult CreateAndQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            return new MsSqlSystemEntryPointQueryResult()
            {
                Where = "(" + ((MsSqlSystemEntryPointQueryResult)firstOperandResult).Where + ") AND (" + ((MsSqlSystemEntryPointQueryResult)secondOperandResult).Where + ")",
            };
        }

        protected override IQueryResult CreateOrQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            return new MsSqlSystemEntryPointQueryResult()
            {
                Where = "(" + ((MsSqlSystemEntryPointQueryResult)firstOperandResult).Where + ") OR (" + ((MsSqlSystemEntryPointQueryResult)secondOperandResult).Where + ")",
            };
        }

        protected override IQueryResult CreateNotQueryResult(IQueryResult operandResult)
        {
            return new MsSqlSystemEntryPointQueryResult()
            {
                Where = "NOT (" + ((MsSqlSystemEntryPointQueryResult)operandResult).Where + ")",
            };
        }

        /// <summary>
        /// For a field without a converter, valueSql stays null and the node becomes 1 = 0.
        /// fieldName is read only when a converter was found, and both dictionaries share their
        /// keys.
        /// </summary>
        protected override IQueryResult CreateValueQueryResult(QueryData query)
        {
            string valueSql = null;

            fieldQueryNames.TryGetValue(query.Name, out var fieldName);
            if (fieldValueConverters.TryGetValue(query.Name, out var valueConverter))
            {
                valueSql = valueConverter(query.Value);
            }

            string where = "1 = 0";
            if (valueSql != null)
            {
                where = CalculateValueCompareOperation(query.Operation, fieldName, valueSql) ?? throw new NotSupportedException(string.Format("Operation {0} not supported!", query.Operation));
            }

            return new MsSqlSystemEntryPointQueryResult()
            {
                Where = where,
            };
        }

        protected override IQueryResult CreateObjectTypeQueryResult(QueryData query)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Values are converted and comma-joined. An unknown field or an empty list leaves
        /// valueListSql empty, which gives 1 = 0 rather than an IN () that SQL Server rejects.
        /// </summary>
        protected override IQueryResult CreateValueInListQueryResult(QueryData query)
        {
            string valueListSql = string.Empty;

            fieldQueryNames.TryGetValue(query.Name, out var fieldName);
            if (fieldValueConverters.TryGetValue(query.Name, out var valueConverter))
            {
                valueListSql = string.Join(",", query.Values.Select(value => valueConverter(value)));
            }

            var where = fieldName + " IN (" + valueListSql + ")";
            return new MsSqlSystemEntryPointQueryResult()
            {
                Where = valueListSql.Length > 0 ? where : "1 = 0"
            };
        }

        #endregion
    }
}

/*
 * Turns a query tree into SQL WHERE text for user comments, where CommentId is the only field that
 * can be filtered. Each Create method returns a result that holds only a Where string. And, Or and
 * Not wrap their operands' text in parentheses, and single comparisons are built by
 * CalculateValueCompareOperation in the base class. An unknown field gives the always-false "1 =
 * 0" instead of throwing. An unsupported operation or an object-type filter still throws.
 */
using welvanix.core.framework.data.query;
using welvanix.technologies.core.services.query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Defines <see cref="MsSqlUserCommentQueryProcessor">Microsoft SQL Server User Comment QueryProcessor</see>.
    /// </summary>
    public sealed class MsSqlUserCommentQueryProcessor : MsSqlTechnologyBaseQueryProcessor
    {
        #region Private fields
        
        /// <summary>
        /// Maps a filter field to its column text. It must hold the same keys as
        /// fieldValueConverters, because the column is used only when a converter is found.
        /// </summary>
        private readonly Dictionary<string, string> fieldQueryNames;

        /// <summary>
        /// Turns a filter value into SQL literal text. CommentId uses ToString, so the value is
        /// written without quotes, and a null value throws NullReferenceException.
        /// </summary>
        private readonly Dictionary<string, Func<object, string>> fieldValueConverters;
        #endregion

        public MsSqlUserCommentQueryProcessor()
        {
            // The column is unqualified, so the statement it is placed into must resolve [_id]
            // without an alias. CommentId is the only filterable field.
            fieldQueryNames = new Dictionary<string, string>()
            {
                { "CommentId", "[_id]" }
            };

            fieldValueConverters = new Dictionary<string, Func<object, string>>()
            {
                { "CommentId", (value) => value.ToString() },
            };
        }

        #region QueryProcessor implementation

        /// <summary>
        /// A true constant yields "1 = 1", a false one "1 = 0".
        /// </summary>
        protected override IQueryResult CreateConstantQueryResult(QueryData query)
        {
            return new MsSqlUserCommentQueryResult()
            {
                Where = query.ConstantValue ? "1 = 1" : "1 = 0",
            };
        }

        /// <summary>
        /// Example: "[_id] = 5" and "1 = 1" combine to "([_id] = 5) AND (1 = 1)".
        /// </summary>
        protected override IQueryResult CreateAndQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            return new MsSqlUserCommentQueryResult()
            {
                Where = "(" + ((MsSqlUserCommentQueryResult)firstOperandResult).Where + ") AND (" + ((MsSqlUserCommentQueryResult)secondOperandResult).Where + ")",
            };
        }

        protected override IQueryResult CreateOrQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            return new MsSqlUserCommentQueryResult()
            {
                Where = "(" + ((MsSqlUserCommentQueryResult)firstOperandResult).Where + ") OR (" + ((MsSqlUserCommentQueryResult)secondOperandResult).Where + ")",
            };
        }

        /// <summary>
        /// The parentheses make NOT apply to the whole operand and not just its first term.
        /// </summary>
        protected override IQueryResult CreateNotQueryResult(IQueryResult operandResult)
        {
            return new MsSqlUserCommentQueryResult()
            {
                Where = "NOT (" + ((MsSqlUserCommentQueryResult)operandResult).Where + ")",
            };
        }

        protected override IQueryResult CreateValueQueryResult(QueryData query)
        {
            string valueSql = null;

            // An unknown field leaves fieldName null. Its converter is missing too, so the result
            // is "1 = 0" rather than an exception.
            fieldQueryNames.TryGetValue(query.Name, out var fieldName);
            if (fieldValueConverters.TryGetValue(query.Name, out var valueConverter))
            {
                // A converter that returns null leaves valueSql null, which also gives "1 = 0".
                valueSql = valueConverter(query.Value);
            }

            string where = "1 = 0";
            // Example: CommentId equal to 5 gives "[_id] = 5".
            if (valueSql != null)
            {
                where = CalculateValueCompareOperation(query.Operation, fieldName, valueSql) ?? throw new NotSupportedException(string.Format("Operation {0} not supported!", query.Operation));
            }

            return new MsSqlUserCommentQueryResult()
            {
                Where = where,
            };
        }

        protected override IQueryResult CreateObjectTypeQueryResult(QueryData query)
        {
            // No field here describes an object type, so any such filter throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// An unknown field or an empty value list gives an empty list, which becomes "1 = 0"
        /// instead of "IN ()".
        /// </summary>
        protected override IQueryResult CreateValueInListQueryResult(QueryData query)
        {
            string valueListSql = string.Empty;

            fieldQueryNames.TryGetValue(query.Name, out var fieldName);
            if (fieldValueConverters.TryGetValue(query.Name, out var valueConverter))
            {
                // Example: the values 3 and 7 give "3,7", so the condition is "[_id] IN (3,7)".
                valueListSql = string.Join(",", query.Values.Select(value => valueConverter(value)));
            }

            // For an unknown field, fieldName is null and joins as empty text, but this string is
            // then dropped because the list is empty.
            var where = fieldName + " IN (" + valueListSql + ")";
            return new MsSqlUserCommentQueryResult()
            {
                Where = valueListSql.Length > 0 ? where : "1 = 0"
            };
        }

        #endregion
    }
}

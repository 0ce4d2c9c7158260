/*
 * Builds a SQL WHERE condition for the reports table, which is aliased R, out of a query tree. The
 * leaf overrides map a field name to a column expression and to a literal made by that field's
 * converter. The And, Or and Not overrides only wrap the condition strings of operands that are
 * already built, so the full condition grows from the leaves up. Unknown fields, unlisted
 * operations and empty lists all fall back to "1 = 0". Both dictionaries are filled once in the
 * constructor and are only read after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.services.query;

namespace welvanix.technologies.storages.report.mssql.query
{
    /// <summary>
    /// Turns a query tree into a SQL WHERE fragment for the reports table.
    /// </summary>
    public sealed class MsSqlReportQueryProcessor : QueryProcessor
    {
        /// <summary>
        /// Maps a query field name to the column expression placed on the left side of each
        /// comparison. It uses the same five keys as the converter map.
        /// </summary>
        private readonly Dictionary<string, string> fieldQueryNames;
        private readonly Dictionary<string, Func<object, string>> fieldValueConverters;

        public MsSqlReportQueryProcessor()
        {
            fieldQueryNames = new Dictionary<string, string>
            {
                {"ReportId", "R.[_id]"},
                {"ReportType", "R.[_report_type]"},
                {"ReportFormat", "R.[_report_format]"},
                {"AuthorId", "R.[_user_id]"},
                {"ReportTitle", "R.[_title]"}
            };

            // Each converter returns a complete SQL literal. Strings come back quoted and escaped,
            // and AuthorId is turned into a plain integer.
            fieldValueConverters = new Dictionary<string, Func<object, string>>
            {
                {"ReportId", value=>$"'{Convert.ToString(value).ToSqlValueString()}'"},
                {"ReportType", value=>$"'{((string)value).ToSqlValueString()}'"},
                {"ReportFormat", value=>$"'{((string)value).ToSqlValueString()}'"},
                {"AuthorId", value=>Convert.ToInt64(value).ToString()},
                {"ReportTitle", value=>$"'{((string)value).ToSqlValueString()}'"}
            };
        }

        /// <summary>
        /// A constant node becomes a condition that is always true or always false, so it still
        /// combines correctly with AND, OR and NOT.
        /// </summary>
        protected override IQueryResult CreateConstantQueryResult(QueryData query)
        {
            return new MsSqlReportQueryResult { Where = query.ConstantValue ? "1 = 1" : "1 = 0" };
        }

        /// <summary>
        /// Both operands are wrapped in parentheses, so nested operators keep their grouping. For
        /// operands "A" and "(B) OR (C)" the result is "(A) AND ((B) OR (C))".
        /// </summary>
        protected override IQueryResult CreateAndQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            MsSqlReportQueryResult result = new MsSqlReportQueryResult();
            result.Where = "(" + ((MsSqlReportQueryResult)firstOperandResult).Where + ") AND (" + ((MsSqlReportQueryResult)secondOperandResult).Where + ")";
            return result;
        }

        protected override IQueryResult CreateOrQueryResult(IQueryResult firstOperandResult, IQueryResult secondOperandResult)
        {
            MsSqlReportQueryResult result = new MsSqlReportQueryResult();
            result.Where = "(" + ((MsSqlReportQueryResult)firstOperandResult).Where + ") OR (" + ((MsSqlReportQueryResult)secondOperandResult).Where + ")";
            return result;
        }

        /// <summary>
        /// Parentheses keep NOT applying to the whole operand rather than to its first term only.
        /// </summary>
        protected override IQueryResult CreateNotQueryResult(IQueryResult operandResult)
        {
            return new MsSqlReportQueryResult { Where = "NOT (" + ((MsSqlReportQueryResult)operandResult).Where + ")" };
        }

        protected override IQueryResult CreateValueQueryResult(QueryData query)
        {
            string value = null;
            // Both maps share the same keys. An unknown field leaves value null, so the result
            // falls back to matching nothing.
            fieldQueryNames.TryGetValue(query.Name, out string name);
            if (fieldValueConverters.TryGetValue(query.Name, out Func<object, string> valueConverter))
            {
                value = valueConverter(query.Value);
            }

            // Any operation not listed in the switch also matches nothing.
            string where = "1 = 0";
            if (value != null)
            {
                switch (query.Operation)
                {
                    case QueryData.ValueEqualOperation:
                        where = name + " = " + value;
                        break;
                    case QueryData.ValueNotEqualOperation:
                        where = name + " <> " + value;
                        break;
                    // The converted value is already a quoted literal. Substring drops the first
                    // and last characters, which for a string field are the surrounding quotes,
                    // and only the inner text goes into the LIKE pattern. For the literal 'abc'
                    // the inner text abc is taken and becomes part of '%...%'.
                    case QueryData.ValueContainsOperation:
                        where = name + " LIKE '%" + ((string)value).Substring(1, ((string)value).Length - 2).ToSqlLikeString() + "%'";
                        break;
                    case QueryData.ValueNumberGreaterOperation:
                        where = name + " > " + value;
                        break;
                    case QueryData.ValueNumberGreaterOrEqualOperation:
                        where = name + " >= " + value;
                        break;
                    case QueryData.ValueNumberLessOperation:
                        where = name + " < " + value;
                        break;
                    case QueryData.ValueNumberLessOrEqualOperation:
                        where = name + " <= " + value;
                        break;
                    // Matches when the field and the value share at least one set bit. For value
                    // 6, a field of 4 matches and a field of 1 does not.
                    case QueryData.ValueNumberAnyBitPresentOperation:
                        where = "(" + name + " & " + value + ") <> 0";
                        break;
                    // Matches only when every bit of the value is set in the field. For value 6, a
                    // field of 7 matches and a field of 4 does not.
                    case QueryData.ValueNumberAllBitsPresentOperation:
                        where = "(" + name + " & " + value + ") = " + value;
                        break;
                }
            }

            return new MsSqlReportQueryResult { Where = where };
        }

        /// <summary>
        /// Object-type nodes cannot be expressed here. Because this throws, building fails for any
        /// tree that contains such a node.
        /// </summary>
        protected override IQueryResult CreateObjectTypeQueryResult(QueryData query)
        {
            throw new NotSupportedException();
        }

        protected override IQueryResult CreateValueInListQueryResult(QueryData query)
        {
            string values = string.Empty;
            fieldQueryNames.TryGetValue(query.Name, out string name);
            // An unknown field finds no converter, so values stays empty and the result below
            // becomes "1 = 0".
            if (fieldValueConverters.TryGetValue(query.Name, out Func<object, string> valueConverter))
            {
                // Each element goes through the same converter and the results are joined with
                // commas. AuthorId values 3 and 5 give "R.[_user_id] IN (3,5)".
                values = string.Join(",", query.Values.Select(value => valueConverter(value)));
            }

            string where = name + " IN (" + values + ")";
            // An empty list would give the invalid "IN ()", so it is replaced with a condition
            // that matches nothing.
            return new MsSqlReportQueryResult { Where = values.Length > 0 ? where : "1 = 0" };
        }
    }

    /// <summary>
    /// Carries only the condition text. The combining overrides cast their operands to this type,
    /// so every operand has to be produced by this processor.
    /// </summary>
    public sealed class MsSqlReportQueryResult : IQueryResult
    {
        public string Where { get; set; }
    }
}

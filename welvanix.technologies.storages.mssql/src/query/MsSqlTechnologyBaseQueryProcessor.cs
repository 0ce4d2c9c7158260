/*
 * Supplies the shared step that turns one QueryData comparison operator into SQL text, given a
 * column expression and an already rendered value literal. The derived processors call it from
 * their leaf methods and turn a null return into NotSupportedException.
 */
using welvanix.core.framework.data.query;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.services.query;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Defines <see cref="MsSqlTechnologyBaseQueryProcessor">Microsoft SQL Server Technology Base QueryProcessor</see>.
    /// </summary>
    public abstract class MsSqlTechnologyBaseQueryProcessor : QueryProcessor
    {
        #region Protected methods
        
        /// <summary>
        /// Equality and ordering operators place fieldValue after the operator unchanged. Contains,
        /// StartsWith and EndsWith expect a quoted literal: they drop its first and last
        /// characters, pass the inner text through ToSqlLikeString and add % wildcards, so 'abc'
        /// under Contains gives LIKE '%abc%'. The bit operators mask the column: value 6 gives (col
        /// &amp; 6) = 6 for all bits and (col &amp; 6) &lt;&gt; 0 for any bit.
        /// </summary>
        protected string CalculateValueCompareOperation(int operation, string fieldName, string fieldValue)
        {
            switch (operation)
            {
                case QueryData.ValueEqualOperation:               return fieldName + " = " + fieldValue;
                case QueryData.ValueNotEqualOperation:               return fieldName + " <> " + fieldValue;
                case QueryData.ValueContainsOperation:             return fieldName + " LIKE '%" + fieldValue.Substring(1, fieldValue.Length - 2).ToSqlLikeString() + "%'";
                case QueryData.ValueStartsWithOperation:        return fieldName + " LIKE '" + fieldValue.Substring(1, fieldValue.Length - 2).ToSqlLikeString() + "%'";
                case QueryData.ValueEndsWithOperation:          return fieldName + " LIKE '%" + fieldValue.Substring(1, fieldValue.Length - 2).ToSqlLikeString() + "'";
                case QueryData.ValueNumberGreaterOperation:            return fieldName + " > " + fieldValue;
                case QueryData.ValueNumberGreaterOrEqualOperation:     return fieldName + " >= " + fieldValue;
                case QueryData.ValueNumberLessOperation:               return fieldName + " < " + fieldValue;
                case QueryData.ValueNumberLessOrEqualOperation:        return fieldName + " <= " + fieldValue;
                case QueryData.ValueNumberAnyBitPresentOperation:           return "(" + fieldName + " & " + fieldValue + ") <> 0";
                case QueryData.ValueNumberAllBitsPresentOperation:           return "(" + fieldName + " & " + fieldValue + ") = " + fieldValue;
            }

            // Any other operation code falls through to null.
            return null;
        }
        #endregion
    }
}

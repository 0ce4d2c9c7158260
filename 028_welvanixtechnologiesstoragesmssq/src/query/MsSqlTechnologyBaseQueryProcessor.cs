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
        /// Builds one comparison, or returns null for an operation it does not handle; callers turn
        /// null into NotSupportedException. The LIKE cases assume fieldValue is a quoted literal
        /// and drop its first and last character. Example: "'ab'" with StringLike gives "LIKE
        /// '%ab%'".
        /// </summary>
        protected string CalculateValueCompareOperation(int operation, string fieldName, string fieldValue)
        {
            switch (operation)
            {
                case QueryOperationType.Equal:                  return fieldName + " = " + fieldValue;
                case QueryOperationType.NotEqual:               return fieldName + " <> " + fieldValue;
                case QueryOperationType.StringLike:             return fieldName + " LIKE '%" + fieldValue.Substring(1, fieldValue.Length - 2).ToSqlLikeString() + "%'";
                case QueryOperationType.StringBeginWith:        return fieldName + " LIKE '" + fieldValue.Substring(1, fieldValue.Length - 2).ToSqlLikeString() + "%'";
                case QueryOperationType.StringEndWith:          return fieldName + " LIKE '%" + fieldValue.Substring(1, fieldValue.Length - 2).ToSqlLikeString() + "'";
                case QueryOperationType.GreaterThan:            return fieldName + " > " + fieldValue;
                case QueryOperationType.GreaterThanOrEqual:     return fieldName + " >= " + fieldValue;
                case QueryOperationType.LessThan:               return fieldName + " < " + fieldValue;
                case QueryOperationType.LessThanOrEqual:        return fieldName + " <= " + fieldValue;
                // Example: flags 6 gives "(col & 6) <> 0", true if bit 2 or bit 4 is set.
                case QueryOperationType.ValueFlagAny:           return "(" + fieldName + " & " + fieldValue + ") <> 0";
                // Example: flags 6 gives "(col & 6) = 6", true only if both bits are set.
                case QueryOperationType.ValueFlagAll:           return "(" + fieldName + " & " + fieldValue + ") = " + fieldValue;
            }

            return null;
        }
        #endregion
    }
}

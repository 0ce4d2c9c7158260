/*
 * Supplies fixed SQL text fragments: predicates that are true or false for every row, and ORDER BY
 * terms.
 */
namespace welvanix.technologies.storages.mssql.query
{
    public static class DefaultClause
    {
        public const string WhereTrue = "1 = 1";
        public const string WhereFalse = "1 = 0";

        /// <summary>
        /// Valid only in a query that defines the table alias RU.
        /// </summary>
        public const string ResourceOrderByUriAsc = "RU.[_uri] ASC";

        public const string DocumentationOrderByCommentTimeDesc = "[_comment_time] DESC";

        public const string ReportOrderByCreationTime = "[_creation_time] DESC";
    }
}

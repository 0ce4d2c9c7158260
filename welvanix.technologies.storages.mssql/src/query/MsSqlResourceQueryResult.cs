using welvanix.technologies.core.services.query;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Defines <see cref="MsSqlResourceQueryResult">Microsoft SQL Server Resource QueryResult</see>.
    /// </summary>
    public sealed class MsSqlResourceQueryResult : IQueryResult
    {
        /// <summary>
        /// Microsoft SQL Server Resource Query Mode.
        /// </summary>
        public int Mode { get; }
        
        /// <summary>
        /// Microsoft SQL Server Resource Query WHERE Statement.
        /// </summary>
        public string Where { get; }
        
        /// <summary>
        /// Microsoft SQL Server Resource Query Hierarchy Parents WHERE Statement.
        /// </summary>
        public string WhereHierarchyParents { get; }
        
        /// <summary>
        /// Microsoft SQL Server Resource Query Hierarchy Children WHERE Statement.
        /// </summary>
        public string WhereHierarchyChildren { get; }

        /// <summary>
        /// Immutable result. Besides the main WHERE it holds separate conditions for hierarchy
        /// parents and children, and the mode flags that show which joins are needed.
        /// </summary>
        public MsSqlResourceQueryResult(int mode, string where, string whereHierarchyParents, string whereHierarchyChildren)
        {
            Mode = mode;
            Where = where;
            WhereHierarchyParents = whereHierarchyParents;
            WhereHierarchyChildren = whereHierarchyChildren;
        }
    }
}

using welvanix.technologies.core.services.query;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Defines <see cref="MsSqlUserCommentQueryResult">Microsoft SQL Server User Comment QueryResult</see>.
    /// </summary>
    public sealed class MsSqlUserCommentQueryResult : IQueryResult
    {
        /// <summary>
        /// Microsoft SQL Server User Comment Query WHERE Statement.
        /// </summary>
        public string Where { get; set; }
    }
}

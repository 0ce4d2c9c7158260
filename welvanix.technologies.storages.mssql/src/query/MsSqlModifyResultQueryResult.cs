using welvanix.technologies.core.services.query;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Defines <see cref="MsSqlModifyResultQueryResult">Microsoft SQL Server ModifyResult QueryResult</see>.
    /// </summary>
    public sealed class MsSqlModifyResultQueryResult : IQueryResult
    {
        /// <summary>
        /// Microsoft SQL Server ModifyResult Query WHERE Statement.
        /// </summary>
        public string Where { get; set; }
    }
}

using welvanix.technologies.core.services.query;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Defines <see cref="MsSqlSystemEntryPointQueryResult">Microsoft SQL Server SystemEntryPoint QueryResult</see>.
    /// </summary>
    public sealed class MsSqlSystemEntryPointQueryResult : IQueryResult
    {
        /// <summary>
        /// Microsoft SQL Server SystemEntryPoint Query WHERE Statement.
        /// </summary>
        public string Where { get; set; }
    }
}

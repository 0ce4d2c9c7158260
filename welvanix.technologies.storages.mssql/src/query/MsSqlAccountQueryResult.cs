using welvanix.technologies.core.services.query;

namespace welvanix.technologies.storages.mssql.query
{
    /// <summary>
    /// Defines <see cref="MsSqlAccountQueryResult">Microsoft SQL Server Account QueryResult</see>.
    /// </summary>
    public sealed class MsSqlAccountQueryResult : IQueryResult
    {
        /// <summary>
        /// Microsoft SQL Server Account Query Mode.
        /// </summary>
        public int Mode { get; }
        
        /// <summary>
        /// Microsoft SQL Server Account Query WHERE Statement.
        /// </summary>
        public string Where { get; }

        /// <summary>
        /// Immutable pair holding the WHERE text and the mode flags that show which joins it needs.
        /// </summary>
        public MsSqlAccountQueryResult(int mode, string where)
        {
            Mode = mode;
            Where = where;
        }
    }
}

namespace welvanix.core.framework.data.database
{
    /// <summary>
    /// If the used database engine does support multiple databases on a single database server, the database name is configured here.
    /// </summary>
    public interface IDataBaseConfigurationData
    {
        /// <summary>
        /// This value is used only where the database engine supports several databases on one
        /// server.
        /// </summary>
        string DataBaseName { get; }
    }
}

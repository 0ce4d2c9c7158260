namespace welvanix.core.storages.mssql.extensions
{
    public static class NVarCharExtensions
    {
        /// <summary>
        /// Doubles each single quote, so "O'Neil" becomes "O''Neil"; null text throws.
        /// </summary>
        public static string ToNVarChar(this string text) => text.Replace("'", "''");
    }
}

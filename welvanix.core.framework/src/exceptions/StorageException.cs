using System;
using System.Data.SqlClient;

namespace welvanix.core.framework.exceptions
{
    /// <summary>
    ///     An exception that occurs during a storage operation.
    /// </summary>
    public sealed class StorageException : Exception
    {
        /// <summary>
        /// Gets the severity of the storage exception.
        /// </summary>
        public int Severity { get; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="StorageException"/> class.
        /// </summary>
        public StorageException()
        {
            
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="StorageException"/> class.
        /// </summary>
        /// <param name="severity">
        ///     The severity of the exception.
        /// </param>
        /// <param name="message">
        ///     The message that describes the error.
        /// </param>
        public StorageException(int severity, string message)
            : base(message)
        {
            // The severity is kept as given. The SqlException constructor yields values 1 to 4.
            Severity = severity;
        }

        /// <summary>
		///     Initializes a new instance of the <see cref="StorageException"/> class.
		/// </summary>
		/// <param name="sqlException">
		///     The <see cref="SqlException"/> containing the error code and original message.
		/// </param>
		public StorageException(SqlException sqlException)
            : base(sqlException.Message)
        {
            // Database error classes from 0 to 10 will never represent unique errors on any SQL Server installation
            // because they are reserved for system warnings.
            // The same is true for severity >= 19,they indicate serious error and are always followed by a connection
            // close.
            switch (sqlException.Class)
            {
                // Classes 0 to 10 map to severity 1.
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                    Severity = 1; // don't care
                    break;
                // Classes 11 to 16 map to severity 2; for example, class 16 gives 2.
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                    Severity = 2; // consistency error
                    break;
                // Classes 17 to 19 map to severity 3, so class 19 is grouped here, not with 20 and
                // above.
                case 17:
                case 18:
                case 19:
                    Severity = 3; // serious system error
                    break;
                // Class is a byte, so this covers 20 to 255, all mapped to severity 4.
                default:
                    Severity = 4; // fatal error, SQLServer instance failure
                    break;
            }
        }
    }
}

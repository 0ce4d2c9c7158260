/*
 * Integer ids for the procedures exchanged between a broker client and the broker. The names
 * mirror the operations of INetMQBroker and ITenantBroker, such as CreateUser for UserCreate and
 * Publish for MessagePublish. Each value is distinct, running from 0 to 30 without gaps.
 */
namespace welvanix.core.framework.services.netMQ.broker.clients
{
	public static class NetworkStreamProcedureIds
	{
		#region attributes
		/// <summary>
		/// As const fields these values are compiled into every assembly that uses them, so
		/// changing a number needs all such assemblies rebuilt, or the two sides will read the same
		/// number as different procedures.
		/// </summary>
		public const int CreateUser = 0;
		public const int ChangeUser = 1;
		public const int ChangeUserPassword = 2;
		public const int DeleteUser = 3;
		public const int ReadUser = 4;
		public const int ReadUserPermissions = 5;
		public const int ReadUsers = 6;
		public const int CreateTenant = 7;
		public const int DeleteTenant = 8;
		public const int ReadTenants = 9;
		public const int ReadTenantPermissions = 10;
		public const int AddTenantPermission = 11;
		public const int DeleteTenantPermission = 12;
		public const int Connect = 13;
		public const int KeepAliveConnection = 14;
		public const int Close = 15;
		public const int CreateExchange = 16;
		public const int DeleteExchange = 17;
		public const int CreateQueue = 18;
		public const int DeleteQueue = 19;
		public const int Bind = 20;
		public const int Unbind = 21;
		public const int Subscribe = 22;
		public const int Unsubscribe = 23;
		public const int Publish = 24;
		/// <summary>
		/// Process, Delivered and Processed have matching client callbacks (MessageProcess,
		/// MessageDelivered, MessageProcessed) rather than broker methods.
		/// </summary>
		public const int Process = 25;
		public const int Delivered = 26;
		public const int Processed = 27;
		public const int TenantStatistic = 28;
		public const int QueueStatistic = 29;
        /// <summary>
        /// This is the highest id. Appending a new one as 31 leaves every existing number
        /// unchanged.
        /// </summary>
        public const int HasConsumer = 30;
        #endregion
    }
}

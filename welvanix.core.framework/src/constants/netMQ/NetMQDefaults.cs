/*
 * Holds the fallback tenant name, user name and password as compile-time constants.
 */
namespace welvanix.core.framework.constants.netMQ
{
	public sealed class NetMQDefaults
	{
		public const string DefaultTenantName = "netmq";

		public const string DefaultUserName = "netmq";

		public const string DefaultUserPassword = "netMQ";
	}
}

/*
 * Settings for a message broker connection: an in-process flag, host, port, SSL flag, tenant, user
 * name, password and client name.
 */
namespace welvanix.core.framework.data.netMQ
{
	public sealed class NetMQConnectionConfigurationData
	{
		public bool InProcessBroker { get; set; }

		public string HostName { get; set; }

		public int Port { get; set; }

		public bool Ssl { get; set; }

		public string Tenant { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public string ClientName { get; set; }
	}
}

/*
 * Plain holder for broker connection settings, keeping the password as a SecureString; no values
 * are checked or filled in here.
 */
using System.Security;

namespace welvanix.core.framework.services.communication.messageBus.rabbitMQ
{
    public sealed class RabbitMQConfigurationData
    {
        #region Properties

        public string CommunicationUri { get; set; }

        public string HostName { get; set; }

        public int ManagementPort { get; set; }

        public string ManagementUri { get; set; }

        public SecureString Password { get; set; }

        public int Port { get; set; }

        public bool SslEnabled { get; set; }

        public string UserName { get; set; }

        public string VirtualHost { get; set; }

        #endregion Properties
    }
}
